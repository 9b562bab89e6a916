using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Text;

using VelnetoRSSWebServicesSchema;
using VelnetoRSSWebServicesStorage;
using Velneto.RetailPlatform.BusinessObjects;
using Velneto.RetailPlatform.CommonDefs;
using Velneto.RetailPlatform.ContentGlyphinator;
using Velneto.RetailPlatform.ContentService;
using Velneto.RetailPlatform.ContentService.ServiceRef;
using Velneto.RetailPlatform.Imaging.Common;
using Velneto.RetailPlatform.Instrumentation;
using Velneto.RetailPlatform.LocalContentManager;
using Velneto.RetailPlatform.SOA.Common;


namespace RpContentServiceImpl
{
    public partial class ContentServiceImpl : IContentServiceImpl
    {
         // EVOLVE-11046: OI Imports Require Agent Values
        public FilterInfos GetFilterValues(String lang, String filterids)
        {            
            Log.LogDebug("Entering GetFilterValues(\"{0}\",\"{1}\")", lang, filterids);

            Language rp_lang = ConvertLanguage(lang, /*permitAll*/ false);

            FilterInfos filterInfos = new FilterInfos();
            try
            {
                // A null filterids throws here and is reported as a generic "Internal Error" fault
                // by the outer catch; an empty string yields one id "" that fails to parse as a
                // grouping type. Ids are not trimmed, so "A, B" passes " B" to the name conversion
                // as is.
                string[] ids = filterids.Split(',');
                // One data context serves every requested filter, so all value queries and
                // translations in a call share it and it is disposed only after the last filter.
                using (DLXEntities dlx = new DLXEntities())
                    foreach (string name in ids)
                    {
                        Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType gType;
                        // The filter is created before parsing so that an id that fails still
                        // appears in the result, with its Id set and an empty value list, keeping
                        // one entry per requested id in request order.
                        FilterInfo filter = new FilterInfo { Id = name, Values = new FilterValues() };
                        try
                        {
                            // The name goes through ConvertGroupName before Enum.Parse, so the
                            // caller's id need not match the enum member name exactly; any failure
                            // in either call counts as an invalid id and only logs a warning.
                            gType = (Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType)Enum.Parse(typeof(Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType), ContentServiceClient.ConvertGroupName(name));
                        }
                        catch (Exception)
                        {
                            Log.LogWarn("Filter Id \"{0}\" passed to GetFilterValues is not a valid GroupingType", name);
                            // An invalid id is added without a Name, because translation is only
                            // attempted for ids that parse.
                            filterInfos.Add(filter);
                            continue;
                        }
                        // The name is translated from the raw requested id, not from the converted
                        // group name.
                        filter.Name = this.Translate(dlx, name, rp_lang);

                        // Every case that breaks out falls through to the single Add after the
                        // switch; the cases that skip work use continue instead, so they must add
                        // the filter themselves or it would be dropped.
                        switch (gType)
                        {
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_SIZE:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group0.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                // Grouping by the identifier collapses the many rows that share
                                // one value into a single entry per distinct value; the same
                                // pattern repeats for Group1 through Group9, one column per
                                // grouping type.
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_TYPE:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group1.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_SUBTYPE:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group2.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_DESIGN:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group3.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_COLLECTION:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group4.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_SCENE:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group5.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_GENDER:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group6.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_AGE:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group7.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.ICON_TYPE:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group8.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.ZONE:
                                //Group values are all the same and there may be many, so we'll take a unique list
                                LocalizeValues(dlx, filter, rp_lang, from cg in dlx.ContentGroupings
                                                                     group cg by cg.Group9.Identifier into ucg
                                                                     select new ValueString { Val = ucg.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.MEDIA_TYPE:
                                //Group values are not all the same necessarily, but there are not many of them so our inclination would be to make it a unique list
                                LocalizeValues(dlx, filter, rp_lang, from ci in dlx.ContentInfos
                                                                     group ci by ci.Usage into uci
                                                                     select new ValueString { Val = uci.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.RECIPE_TYPE:
                                //Group values are not all the same necessarily, but there are not many of them so our inclination would be to make it a unique list
                                LocalizeValues(dlx, filter, rp_lang, from ci in dlx.ContentInfos
                                                                     group ci by ci.Class into uci
                                                                     select new ValueString { Val = uci.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_WIDTH:
                                //Group values are not all the same necessarily, but there are not many of them so our inclination would be to make it a unique list
                                LocalizeValues(dlx, filter, rp_lang, from ci in dlx.ContentInfos
                                                                     group ci by ci.Width into uci
                                                                     select new ValueString { Val = uci.Key.ToString() });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_HEIGHT:
                                //Group values are not all the same necessarily, but there are not many of them so our inclination would be to make it a unique list
                                LocalizeValues(dlx, filter, rp_lang, from ci in dlx.ContentInfos
                                                                     group ci by ci.Height into uci
                                                                     select new ValueString { Val = uci.Key.ToString() });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.ASPECT_RATIO:
                                //Group values are not all the same necessarily, but there are not many of them so our inclination would be to make it a unique list
                                LocalizeValues(dlx, filter, rp_lang, from ci in dlx.ContentInfos
                                                                     group ci by ci.AspectRatio into uci
                                                                     select new ValueString { Val = uci.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.IMAGE_HOLES:
                                Log.LogWarn("GetFilterValues does not support the filter IMAGE_HOLES");
                                filterInfos.Add(filter);
                                // Unsupported filters are still returned, with their translated
                                // name but no values.
                                continue;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.VENDOR_NAME:
                                LocalizeValues(dlx, filter, rp_lang, from ci in dlx.ContentInfos
                                                                     group ci by ci.Vendor.Name into uci
                                                                     select new ValueString { Val = uci.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.DESIGNER_NAME:
                                LocalizeValues(dlx, filter, rp_lang, from ci in dlx.ContentInfos
                                                                     group ci by ci.Designer.Name into uci
                                                                     select new ValueString { Val = uci.Key });
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.CONTENT_DESIGN_TYPE:
                                // The warning text names CONTENT_DESIGN, but this case is
                                // CONTENT_DESIGN_TYPE; CONTENT_DESIGN itself is handled above.
                                Log.LogWarn("GetFilterValues does not support the filter CONTENT_DESIGN, because the resulting collection of values could be prohibitively large");
                                filterInfos.Add(filter);
                                continue;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.PRODUCT:
                                List<string> prodNames = new List<string>();
                                // Product names are gathered from configuration, not the database,
                                // by walking four levels: mapping, product key, design id, and
                                // then every value under that key. Each value's data is a product
                                // name.
                                foreach (string mapname in Velneto.RetailPlatform.Config.Cfg.GetSubKeyNames(@"ContentToProductMapping\DefaultMappings"))
                                {
                                    string mappingKeyName = @"ContentToProductMapping\DefaultMappings" + "\\" + mapname;
                                    foreach (string prodname in Velneto.RetailPlatform.Config.Cfg.GetSubKeyNames(mappingKeyName))
                                    {
                                        string contentTypeKeyName = mappingKeyName + "\\" + prodname;
                                        foreach (string designId in Velneto.RetailPlatform.Config.Cfg.GetSubKeyNames(contentTypeKeyName))
                                        {
                                            string prodKeyName = contentTypeKeyName + "\\" + designId;
                                            foreach (string itemname in Velneto.RetailPlatform.Config.Cfg.GetValueNames(prodKeyName))
                                            {
                                                prodNames.Add(Velneto.RetailPlatform.Config.Cfg.GetString(prodKeyName, itemname));
                                            }
                                        }
                                    }
                                }
                                // The same product can appear under many mappings and designs, so
                                // grouping on the name removes duplicates, and the list is sorted
                                // by name. This is the only case with an explicit ordering.
                                LocalizeValues(dlx, filter, rp_lang, (from prod in prodNames
                                                                      group prod by prod into uprod
                                                                      orderby uprod.Key
                                                                      select uprod.Key));
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.RECIPE_FLA:
                                // Every member of Language except Unspecified is offered;
                                // the value list therefore follows the enum, not the data.
                                LocalizeValues(dlx, filter, rp_lang, from lng in (Language[])Enum.GetValues(typeof(Language)) where lng != Language.Unspecified select lng.ToString());
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.BULK_AVAILABLE:
                                LocalizeValues(dlx, filter, rp_lang, (from ci in dlx.ContentInfos
                                                                      group ci by ci.BulkAvailable into uci
                                                                      select uci.Key).AsEnumerable<bool>().Select(x => x.ToString()));
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.RETAIL_SITE:
                                LocalizeValues(dlx, filter, rp_lang, from rs in dlx.RetailSites
                                                                     group rs by rs.Identifier into grs
                                                                     select grs.Key);
                                break;
                            case Velneto.RetailPlatform.ContentService.ServiceRef.GroupingType.COUNTRY:
                                LocalizeValues(dlx, filter, rp_lang, from c in dlx.Country
                                                                     group c by c.Code2 into cnt
                                                                     select cnt.Key);
                                break;
                            default:
                                // Grouping types parsed successfully but not handled above still
                                // get an entry in the result, with a name and no values.
                                Log.LogWarn("Unrecognized Grouping Type \"{0}\" in GetFilterValues", gType);
                                break;
                        }
                        filterInfos.Add(filter);
                    }
            }
            catch (FaultException<ContentFault>)
            {
                //Intentionally allowing ContentFault to be passed through unchanged.
                throw;
            }
            catch (FaultException<ContentServiceFault> cfe)
            {
                Log.LogErr("GetFilterValues(\"{0}\",\"{1}\") Fault from RpContentService - (ErrorCode = {2}): {3}", lang, filterids, cfe.Detail.ErrCode, cfe.Detail.Message);
                // Faults from the downstream content service are logged with their error code and
                // re-raised as a ContentFault, so callers only ever see ContentFault.
                ThrowAsContentFault(cfe);
            }
            catch (Exception e)
            {
                Log.LogException(e, "GetFilterValues(\"{0}\",\"{1}\")", lang, filterids);
                // Any other failure, including one from a single filter's query, abandons the
                // whole call; no partial result is returned.
                ContentFault.Throw(ErrorClass.Server, ErrorCode.Undefined, "Internal Error");
            }

            Log.LogDebug("Leaving GetFilterValues(\"{0}\",\"{1}\")", lang, filterids);
            return filterInfos;
        }
         // EVOLVE-11046: OI Imports Require Agent Values

        public String CreateDesign(String designType, String desiredId, String name, String filterstr, String glyphURL)
        {
            // A designer-provided glyph beside the given URL is used instead of it, when there is one.
            String chosenGlyphUrl = GetGlyphUrl(glyphURL);

            return CreateDesign_impl(designType, desiredId, name, filterstr, chosenGlyphUrl);
        }
    }
}
