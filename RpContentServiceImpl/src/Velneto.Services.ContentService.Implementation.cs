using System;
using System.Collections.Generic;
using Velneto.RetailPlatform.ContentService;
using ServiceRef = Velneto.RetailPlatform.ContentService.ServiceRef;

namespace RpContentServiceImpl
{
    /// <summary>
    /// Implementation of the IContentService interface.<br></br>
    /// Intended to be called by the RpContentService WCF service - the WCF service class
    /// should derive from this class as its base class, which will provide the implementation
    /// of the service methods.
    /// </summary>
    public partial class ContentServiceImpl : IContentServiceImpl
    {
        #region IContentServiceImpl

        /// <summary>
        /// Get the lists of content and groups given a list of filters.
        /// </summary>
        /// <param name="submitterId">This is the submitter ID</param>
        /// <param name="languageStr">The language</param>
        /// <param name="filters">The list of filters</param>
        /// <param name="groupsToGet">The groups to get</param>
        /// <param name="startingOffset">An offset into the content list - is the nth item that you
        /// want to start getting.  The first item in the content list has an offset of 0.</param>
        /// <param name="maxNumberToGet">The maximum number of content items that will be returned
        /// (start with startingOffset)</param>
        /// <returns></returns>
        public VelnetoRSSWebServicesSchema.ContentAndGroupResults GetContentAndGroups(string submitterId, string languageStr, string filters, string groupsToGet,
            int startingOffset, int maxNumberToGet)
        {
            // Logs the raw inputs before the submitter ID is defaulted. Compare with the leaving
            // log to see whether the default was used.
            Log.LogDebug(
                "Entering GetContentAndGroups() with submitterId=\"{0}\", language=\"{1}\", filters=\"{2}\", groupsToGet=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                submitterId, languageStr, filters, groupsToGet, startingOffset, maxNumberToGet);

            VelnetoRSSWebServicesSchema.ContentAndGroupResults contentAndGroupResults = null;
            ServiceRef.ContentServiceClient svcClient = null;

            try
            {
                // The language is converted first, so an unsupported language fails before any
                // client is created.
                ServiceRef.Language rpLanguage = ConvertLanguage(languageStr, false);

                // If the submitterId is not specified, use the default
                // The default submitterId will be our kiosk submitterId, which will enable Card Designs
                // as well as Grid and Toolbox Designs created from Velneto.  Card Designs have been validated to
                // contain only card sizes that will fit on our various kiosk and noritsu grid combinations.
                // This will prevent any card design from being selected that is a size that cannot be printed
                // or retailed.
                if (submitterId == null || submitterId.Length == 0)
                {
                    submitterId = this.DefaultSubmitterId;
                }

                // The client is created only after the language and submitter checks, so bad input
                // never opens a connection. It must exist before CreateFilterList, which takes it
                // as an argument.
                svcClient = new ServiceRef.ContentServiceClient();

                // parse the filters
                List<ServiceRef.Filter> svcFilters = CreateFilterList(filters, rpLanguage, svcClient);

                // parse the groups
                List<ServiceRef.GroupingType> svcGroupingTypes = new List<ServiceRef.GroupingType>();
                // groupsToGet is converted into the list passed by ref. The list is created empty
                // just above, so a null or empty groupsToGet still leaves a valid list.
                ConvertGroups(groupsToGet, ref svcGroupingTypes);

                // Paging applies only to the content call. The groups call below uses the same
                // submitter and filters but has no offset or limit, so group counts cover the
                // whole filtered set.
                ServiceRef.GetContentResponse getContentResponse =
                    GetContent(svcClient, submitterId, rpLanguage, svcFilters, startingOffset, maxNumberToGet);

                // The second backend call on the same client. A fault here is handled the same way
                // as a fault from the content call.
                ServiceRef.GetGroupsResponse getGroupsResponse = svcClient.GetGroups(
                    submitterId,
                    rpLanguage,
                    svcFilters.ToArray(),
                    svcGroupingTypes.ToArray());

                // Both responses must be present. If either is null, nothing is built and the
                // method returns null instead of a partial result.
                if ((null != getContentResponse) &&
                    (null != getGroupsResponse))
                {
                    contentAndGroupResults = new VelnetoRSSWebServicesSchema.ContentAndGroupResults();

                    contentAndGroupResults.ContentResults = new VelnetoRSSWebServicesSchema.ContentResults();
                    contentAndGroupResults.ContentResults.Contents = new VelnetoRSSWebServicesSchema.ContentDescriptions();
                    // ContentCount is the total number of matching items, not the size of this
                    // page. For example, with 250 matches, offset 100 and max 50, this is 250
                    // while Contents holds at most 50 items.
                    contentAndGroupResults.ContentResults.ContentCount =
                        getContentResponse.AvailableContentCount;
                    // The backend's own starting index is used rather than the requested offset,
                    // so the value reflects what was actually returned.
                    contentAndGroupResults.ContentResults.StartingOffset =
                        getContentResponse.StartingIndex;

                    // Items are converted one by one in backend order, and that order is kept in
                    // Contents.
                    for (int i = 0; i < getContentResponse.Content.Length; i++)
                    {
                        VelnetoRSSWebServicesSchema.ContentDescription
                            contentResult = PopulateContentResult(getContentResponse.Content[i]);

                        contentAndGroupResults.ContentResults.Contents.Add(contentResult);
                    }

                    contentAndGroupResults.GroupResults = new VelnetoRSSWebServicesSchema.GroupResults();
                    contentAndGroupResults.GroupResults.Groups = new VelnetoRSSWebServicesSchema.GroupDescriptions();
                    // The group-level count comes from the groups call, which is not paged, so it
                    // can differ from ContentResults.ContentCount.
                    contentAndGroupResults.GroupResults.ContentCount = getGroupsResponse.ContentCount;

                    for (int i = 0; i < getGroupsResponse.Groups.Length; i++)
                    {
                        VelnetoRSSWebServicesSchema.GroupDescription
                            groupResult = PopulateGroupResult(getGroupsResponse.Groups[i]);

                        contentAndGroupResults.GroupResults.Groups.Add(groupResult);
                    }
                }
            }
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                // Here, we are simply wrapping up the exceptions originating in the RpContentService
                Log.LogErr("GetContentAndGroups: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                    ex.Detail.ErrCode, ex.Detail.Message);

                // A bad filter is reported with the caller's raw filter string, not the parsed
                // list, so the client sees exactly what it sent. Every other backend fault is
                // mapped by ThrowAsContentFault using the submitter ID. At this point that ID has
                // already been replaced by the default if it was empty.
                if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.BAD_FILTER)
                {
                    ContentFault.Throw(
                        ErrorClass.INVALID_DATA,
                        ErrorCode.INVALID_FILTER,
                        "Invalid filter string \"{0}\"", filters);
                }
                else
                {
                    ThrowAsContentFault(ex, null, submitterId);
                }

                // ContentFault.Throw and ThrowAsContentFault always throw, so this return is never
                // reached.
                return null;
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                // ContentFaults raised inside the try, for example by ConvertLanguage or the throw
                // helpers, pass through unchanged. This catch must stay ahead of catch
                // (Exception), or those faults would be rewrapped as INTERNAL_ERROR.
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, // exception
                  "GetContentAndGroups: Unexpected exception, msg={0}", // msgFormat
                  ex.Message); // msgArgs
                ContentFault.Throw(
                    ErrorClass.INTERNAL_ERROR,
                    ErrorCode.INTERNAL_ERROR,
                    "Unexpected exception");
            }
            finally
            {
                // Close runs on every path, including faults. svcClient is still null if the
                // failure happened before the client was created, for example in ConvertLanguage,
                // so Close may receive null.
                this.Close(svcClient);
            }

            // This is reached only on the success path. The submitter ID logged here is the value
            // actually used, which may be the default.
            Log.LogDebug(
                "Leaving GetContentAndGroups() with submitterId=\"{0}\", language=\"{1}\", filters=\"{2}\", groupsToGet=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                submitterId, languageStr, filters, groupsToGet, startingOffset, maxNumberToGet);

            return contentAndGroupResults;

        } // GetContentAndGroups()

        /// <summary>
        /// Get the lists of groups given a list of filters.
        /// WARNING: This method is not currently used by the framework.  You can still access it via
        /// wcf, though.
        /// </summary>
        /// <param name="submitterId">This is the submitter ID</param>
        /// <param name="languageStr">The language</param>
        /// <param name="filters">The list of filters</param>
        /// <param name="groupsToGet">The groups to get</param>
        /// <returns></returns>
        public VelnetoRSSWebServicesSchema.GroupResults GetGroups(string submitterId, string languageStr,
            string filters, string groupsToGet)
        {
            Log.LogDebug(
                "Entering GetGroups() with submitterId=\"{0}\", language=\"{1}\", filters=\"{2}\", groupsToGet={3}.",
                submitterId, languageStr, filters, groupsToGet);

            VelnetoRSSWebServicesSchema.GroupResults groupResults = null;
            ServiceRef.ContentServiceClient svcClient = null;

            try
            {
                ServiceRef.Language rpLanguage = ConvertLanguage(languageStr, false);

                // If the submitterId is not specified, use the default
                // The default submitterId will be our kiosk submitterId, which will enable Card Designs
                // as well as Grid and Toolbox Designs created from Velneto.  Card Designs have been validated to
                // contain only card sizes that will fit on our various kiosk and noritsu grid combinations.
                // This will prevent any card design from being selected that is a size that cannot be printed
                // or retailed.
                if (submitterId == null || submitterId.Length == 0)
                {
                    submitterId = this.DefaultSubmitterId;
                }

                svcClient = new ServiceRef.ContentServiceClient();

                // parse the filters
                List<ServiceRef.Filter> svcFilters = CreateFilterList(filters, rpLanguage, svcClient);

                // parse the groups
                List<ServiceRef.GroupingType> svcGroupingTypes = new List<ServiceRef.GroupingType>();
                ConvertGroups(groupsToGet, ref svcGroupingTypes);

                ServiceRef.GetGroupsResponse getGroupsResponse = svcClient.GetGroups(
                    submitterId,
                    rpLanguage,
                    svcFilters.ToArray(),
                    svcGroupingTypes.ToArray());

                // If the backend returns no response, the method returns null.
                if (null != getGroupsResponse)
                {
                    groupResults = new VelnetoRSSWebServicesSchema.GroupResults();
                    groupResults.Groups = new VelnetoRSSWebServicesSchema.GroupDescriptions();
                    groupResults.ContentCount = getGroupsResponse.ContentCount;

                    // Groups keep the backend's order.
                    for (int i = 0; i < getGroupsResponse.Groups.Length; i++)
                    {
                        VelnetoRSSWebServicesSchema.GroupDescription
                            groupResult = PopulateGroupResult(getGroupsResponse.Groups[i]);

                        groupResults.Groups.Add(groupResult);
                    }
                }
            }
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                // Here, we are simply wrapping up the exceptions originating in the RpContentService
                Log.LogErr("GetGroups: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                    ex.Detail.ErrCode, ex.Detail.Message);

                if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.BAD_FILTER)
                {
                    ContentFault.Throw(
                        ErrorClass.INVALID_DATA,
                        ErrorCode.INVALID_FILTER,
                        "Invalid filter string \"{0}\"", filters);
                }
                else
                {
                    ThrowAsContentFault(ex, null, submitterId);
                }

                return null;
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, // exception
                  "GetGroups Unexpected exception, msg={0}", // msgFormat
                  ex.Message); // msgArgs
                ContentFault.Throw(
                    ErrorClass.INTERNAL_ERROR,
                    ErrorCode.INTERNAL_ERROR,
                    "Unexpected exception");
            }
            finally
            {
                this.Close(svcClient);
            }

            Log.LogDebug(
                "Leaving GetGroups() with submitterId=\"{0}\", language=\"{1}\", filters=\"{2}\", groupsToGet={3}.",
                submitterId, languageStr, filters, groupsToGet);

            return groupResults;

        } // GetGroups()

        /// <summary>
        /// Get the Calendarion information for the specified Calendar ID.<br></br>
        /// Uses the super submitter ID to enable the retrieval of any ID in the system -
        /// this is required when we support submitter-specific Designs that need to be
        /// locked down.
        /// </summary>
        /// <param name="calendarId">The Calendar ID of interest.<br></br>
        /// This must be supplied.</param>
        /// <param name="languageStr">The language.<br></br>
        /// This must be supplied.</param>
        /// <returns>Information about the specified Calendar.</returns>
        public VelnetoRSSWebServicesSchema.CalendarResults GetCalendar(string calendarId, string languageStr)
        {
            Log.LogDebug("Entering GetCalendar() with calendar id = \"{0}\", language = \"{1}\".", calendarId, languageStr);

            VelnetoRSSWebServicesSchema.CalendarResults calendarResults = null;
            ServiceRef.ContentServiceClient svcClient = null;

            try
            {
                // Null and empty IDs are rejected before any client is created. Both report the
                // same error code.
                if (calendarId == null)
                {
                    Log.LogConcern("GetCalendar: null calendar id");
                    ContentFault.Throw(ErrorClass.INVALID_DATA, ErrorCode.NULL_CALENDAR_ID, "null calendar id");
                }

                // This only runs safely because the null check above always throws for a null ID.
                if (calendarId.Length == 0)
                {
                    Log.LogConcern("GetCalendar: empty calendar id");
                    ContentFault.Throw(ErrorClass.INVALID_DATA, ErrorCode.NULL_CALENDAR_ID, "empty calendar id");
                }

                ServiceRef.Language ssLang = ConvertLanguage(languageStr, false);

                // Single-item lookups always use the super submitter and take no submitter from
                // the caller. Any ID can be fetched regardless of which submitter owns it.
                string submitterIdToUse = this.SuperSubmitterId;

                svcClient = new ServiceRef.ContentServiceClient();

                ServiceRef.ContentInfo getContentInfoResponse =
                  svcClient.GetContentInfo(submitterIdToUse, ssLang, calendarId);

                if (null != getContentInfoResponse)
                {
                    calendarResults = new VelnetoRSSWebServicesSchema.CalendarResults();
                    calendarResults.Calendars = new VelnetoRSSWebServicesSchema.CalendarDescriptions();
                    // A lookup by ID yields at most one item, so the count and offset are fixed
                    // rather than taken from the backend.
                    calendarResults.CalendarCount = 1;
                    calendarResults.StartingOffset = 0;

                    // The client and super submitter are passed on, so any further lookups made
                    // while populating run under the same submitter and language.
                    VelnetoRSSWebServicesSchema.CalendarDescription
                        calendarResult = PopulateCalendarResult(getContentInfoResponse, svcClient, submitterIdToUse, ssLang);

                    calendarResults.Calendars.Add(calendarResult);

                } // if response is non-null


            } // try
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                // Here, we are simply wrapping up the exceptions originating in the RpContentService
                Log.LogErr("GetCalendar: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                    ex.Detail.ErrCode, ex.Detail.Message);

                // The content ID is passed to the fault mapping instead of a submitter. Here the
                // fault concerns one item, not a submitter's list.
                ThrowAsContentFault(ex, calendarId, null);

                return null;
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, // exception
                  "GetCalendar: Unexpected exception, msg={0}", // msgFormat
                  ex.Message); // msgArgs
                ContentFault.Throw(
                    ErrorClass.INTERNAL_ERROR,
                    ErrorCode.INTERNAL_ERROR,
                    "Unexpected exception");
            }
            finally
            {
                this.Close(svcClient);
            }

            Log.LogDebug("Leaving GetCalendar() with card id = \"{0}\", language = \"{1}\".", calendarId, languageStr);

            return calendarResults;

        } // GetCalendar()

        /// <summary>
        /// Get the list of calendars given a list of filters.
        /// WARNING: This call is not currently supported by the framework.  You can still
        /// reach it via WCF.  Note that calls to GetCalendars are currently routed to
        /// GetDesigns to retrieve all calendars for the submitter.
        /// </summary>
        /// <param name="productDescId">This will be max. 100 product IDs that will be used to 
        /// form an "OR" filter which is applied to the overall filter.</param>
        /// <param name="submitterId">The submitter ID; the default is used if none is given.</param>
        /// <param name="languageStr">The language</param>
        /// <param name="filters">The list of filters</param>
        /// <param name="startingOffset">An offset into the content list - is the nth item that you
        /// want to start getting.  The first item in the content list has an offset of 0.</param>
        /// <param name="maxNumberToGet">The maximum number of content items that will be returned
        /// (start with startingOffset)</param>
        /// <returns></returns>
        public VelnetoRSSWebServicesSchema.CalendarResults GetCalendars(string productDescId, string submitterId, string languageStr, string filters,
            int startingOffset, int maxNumberToGet)
        {
            Log.LogDebug(
                "Entering GetCalendars() with productDescId=\"{0}\", submitterId=\"{1}\", language=\"{2}\", filters=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                productDescId, submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            VelnetoRSSWebServicesSchema.CalendarResults calendarResults = null;
            ServiceRef.ContentServiceClient svcClient = null;

            try
            {
                ServiceRef.Language rpLanguage = ConvertLanguage(languageStr, false);

                // If the submitterId is not specified, use the default
                // The default submitterId will be our kiosk submitterId, which will enable Card Designs
                // as well as Grid and Toolbox Designs created from Velneto.  Card Designs have been validated to
                // contain only card sizes that will fit on our various kiosk and noritsu grid combinations.
                // This will prevent any card design from being selected that is a size that cannot be printed
                // or retailed.
                if (submitterId == null || submitterId.Length == 0)
                {
                    // An empty string is treated the same as null, so "" never reaches the backend
                    // as a submitter ID.
                    submitterId = this.DefaultSubmitterId;
                }

                svcClient = new ServiceRef.ContentServiceClient();

                // parse the filters
                List<ServiceRef.Filter> svcFilters = CreateFilterList(filters, rpLanguage, svcClient);

                // add produc filters
                AddProductFilters(productDescId, ref svcFilters);

                ServiceRef.GetContentResponse getContentResponse =
                    GetContent(svcClient, submitterId, rpLanguage, svcFilters, startingOffset, maxNumberToGet);

                if (null != getContentResponse)
                {
                    calendarResults = new VelnetoRSSWebServicesSchema.CalendarResults();
                    calendarResults.Calendars = new VelnetoRSSWebServicesSchema.CalendarDescriptions();
                    // This is the total match count from the backend, not the number of calendars
                    // in this page.
                    calendarResults.CalendarCount = getContentResponse.AvailableContentCount;
                    calendarResults.StartingOffset = getContentResponse.StartingIndex;

                    for (int i = 0; i < getContentResponse.Content.Length; i++)
                    {
                        // Each calendar is populated with the caller's submitter, which may be the
                        // default, not the super submitter used by GetCalendar.
                        VelnetoRSSWebServicesSchema.CalendarDescription
                            calendarResult = PopulateCalendarResult(getContentResponse.Content[i], svcClient, submitterId, rpLanguage);

                        calendarResults.Calendars.Add(calendarResult);
                    }
                }
            }
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                // Here, we are simply wrapping up the exceptions originating in the RpContentService
                Log.LogErr("GetCalendars: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                    ex.Detail.ErrCode, ex.Detail.Message);

                if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.BAD_FILTER)
                {
                    ContentFault.Throw(
                        ErrorClass.INVALID_DATA,
                        ErrorCode.INVALID_FILTER,
                        "Invalid filter string \"{0}\"", filters);
                }
                else
                {
                    ThrowAsContentFault(ex, null, submitterId);
                }
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, // exception
                  "GetCalendars: Unexpected exception, msg={0}", // msgFormat
                  ex.Message); // msgArgs
                ContentFault.Throw(
                    ErrorClass.INTERNAL_ERROR,
                    ErrorCode.INTERNAL_ERROR,
                    "Unexpected exception");
            }
            finally
            {
                this.Close(svcClient);
            }

            Log.LogDebug(
                "Leaving GetCalendars() with productDescId=\"{0}\", submitterId=\"{1}\", language=\"{2}\", filters=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                productDescId, submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            return calendarResults;

        } // GetCalendars()

        /// <summary>
        /// Get the Card information for the specified Card ID.<br></br>
        /// Uses the super submitter ID to enable the retrieval of any ID in the system -
        /// this is required when we support submitter-specific Designs that need to be
        /// locked down.
        /// </summary>
        /// <param name="cardId">The Card ID of interest.<br></br>
        /// This must be supplied.</param>
        /// <param name="languageStr">The language.<br></br>
        /// This must be supplied.</param>
        /// <returns>Information about the specified Card.</returns>
        public VelnetoRSSWebServicesSchema.CardResults GetCard(string cardId, string languageStr)
        {
            Log.LogDebug("Entering GetCard() with card id = \"{0}\", language = \"{1}\".", cardId, languageStr);

            VelnetoRSSWebServicesSchema.CardResults cardResults = null;
            ServiceRef.ContentServiceClient svcClient = null;

            try
            {
                // Checked inside the try so the ContentFault passes through the rethrow catch
                // unchanged.
                if (cardId == null)
                {
                    Log.LogConcern("GetCard: null card id");
                    ContentFault.Throw(ErrorClass.INVALID_DATA, ErrorCode.NULL_CONTENT_ID, "null card id");
                }

                // Relies on the null check above having thrown.
                if (cardId.Length == 0)
                {
                    Log.LogConcern("GetCard: empty card id");
                    ContentFault.Throw(ErrorClass.INVALID_DATA, ErrorCode.NULL_CONTENT_ID, "empty card id");
                }

                ServiceRef.Language ssLang = ConvertLanguage(languageStr, false);

                // The super submitter lets a single card be fetched even if it is restricted to
                // some other submitter.
                string submitterIdToUse = this.SuperSubmitterId;

                svcClient = new ServiceRef.ContentServiceClient();

                ServiceRef.ContentInfo getContentInfoResponse =
                  svcClient.GetContentInfo(submitterIdToUse, ssLang, cardId);

                if (null != getContentInfoResponse)
                {
                    cardResults = new VelnetoRSSWebServicesSchema.CardResults();
                    cardResults.Cards = new VelnetoRSSWebServicesSchema.CardDescriptions();
                    // A single ID lookup always yields one card at offset 0.
                    cardResults.CardCount = 1;
                    cardResults.StartingOffset = 0;

                    VelnetoRSSWebServicesSchema.CardDescription
                        cardResult = PopulateCardResult(getContentInfoResponse, svcClient, submitterIdToUse, ssLang);

                    cardResults.Cards.Add(cardResult);

                } // if response is non-null


            } // try
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                // Here, we are simply wrapping up the exceptions originating in the RpContentService
                Log.LogErr("GetCard: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                    ex.Detail.ErrCode, ex.Detail.Message);

                ThrowAsContentFault(ex, cardId, null);

                return null;
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, // exception
                  "GetCard: Unexpected exception, msg={0}", // msgFormat
                  ex.Message); // msgArgs
                ContentFault.Throw(
                    ErrorClass.INTERNAL_ERROR,
                    ErrorCode.INTERNAL_ERROR,
                    "Unexpected exception");
            }
            finally
            {
                this.Close(svcClient);
            }

            Log.LogDebug("Leaving GetCard() with card id = \"{0}\", language = \"{1}\".", cardId, languageStr);

            return cardResults;

        } // GetCard()

        /// <summary>
        /// Get the list of cards given a list of filters.
        /// </summary>
        /// <param name="productDescId">This will be max. 100 product IDs that will be used to 
        /// form an "OR" filter which is applied to the overall filter.</param>
        /// <param name="submitterId">The submitter ID; the default is used if none is given.</param>
        /// <param name="languageStr">The language</param>
        /// <param name="filters">The list of filters</param>
        /// <param name="startingOffset">An offset into the content list - is the nth item that you
        /// want to start getting.  The first item in the content list has an offset of 0.</param>
        /// <param name="maxNumberToGet">The maximum number of content items that will be returned
        /// (start with startingOffset)</param>
        /// <returns></returns>
        public VelnetoRSSWebServicesSchema.CardResults GetCards(string productDescId, string submitterId, string languageStr, string filters,
            int startingOffset, int maxNumberToGet)
        {
            Log.LogDebug(
                "Entering GetCards() with productDescId=\"{0}\", submitterId=\"{1}\", language=\"{2}\", filters=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                productDescId, submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            VelnetoRSSWebServicesSchema.CardResults cardResults = null;
            ServiceRef.ContentServiceClient svcClient = null;

            try
            {
                ServiceRef.Language rpLanguage = ConvertLanguage(languageStr, false);

                // If the submitterId is not specified, use the default
                // The default submitterId will be our kiosk submitterId, which will enable Card Designs
                // as well as Grid and Toolbox Designs created from Velneto.  Card Designs have been validated to
                // contain only card sizes that will fit on our various kiosk and noritsu grid combinations.
                // This will prevent any card design from being selected that is a size that cannot be printed
                // or retailed.
                if (submitterId == null || submitterId.Length == 0)
                {
                    submitterId = this.DefaultSubmitterId;
                }

                svcClient = new ServiceRef.ContentServiceClient();

                // parse the filters
                List<ServiceRef.Filter> svcFilters = CreateFilterList(filters, rpLanguage, svcClient);

                // add produc filters
                AddProductFilters(productDescId, ref svcFilters);

                ServiceRef.GetContentResponse getContentResponse =
                    GetContent(svcClient, submitterId, rpLanguage, svcFilters, startingOffset, maxNumberToGet);

                if (null != getContentResponse)
                {
                    cardResults = new VelnetoRSSWebServicesSchema.CardResults();
                    cardResults.Cards = new VelnetoRSSWebServicesSchema.CardDescriptions();
                    // This is the total available, used by callers for paging, not the length of
                    // Cards.
                    cardResults.CardCount = getContentResponse.AvailableContentCount;
                    cardResults.StartingOffset = getContentResponse.StartingIndex;

                    for (int i = 0; i < getContentResponse.Content.Length; i++)
                    {
                        VelnetoRSSWebServicesSchema.CardDescription
                            cardResult = PopulateCardResult(getContentResponse.Content[i], svcClient, submitterId, rpLanguage);

                        cardResults.Cards.Add(cardResult);
                    }
                }
            }
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                // Here, we are simply wrapping up the exceptions originating in the RpContentService
                Log.LogErr("GetCards: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                    ex.Detail.ErrCode, ex.Detail.Message);

                if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.BAD_FILTER)
                {
                    ContentFault.Throw(
                        ErrorClass.INVALID_DATA,
                        ErrorCode.INVALID_FILTER,
                        "Invalid filter string \"{0}\"", filters);
                }
                else
                {
                    ThrowAsContentFault(ex, null, submitterId);
                }
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, // exception
                  "GetCards: Unexpected exception, msg={0}", // msgFormat
                  ex.Message); // msgArgs
                ContentFault.Throw(
                    ErrorClass.INTERNAL_ERROR,
                    ErrorCode.INTERNAL_ERROR,
                    "Unexpected exception");
            }
            finally
            {
                this.Close(svcClient);
            }

            Log.LogDebug(
                "Leaving GetCards() with productDescId=\"{0}\", submitterId=\"{1}\", language=\"{2}\", filters=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                productDescId, submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            return cardResults;

        } // GetCards()

        /// <summary>
        /// Get the Theme information for the specified Theme ID.<br></br>
        /// Uses the super submitter ID to enable the retrieval of any ID in the system -
        /// this is required when we support submitter-specific Designs that need to be
        /// locked down.
        /// </summary>
        /// <param name="themeId">The Theme ID of interest.<br></br>
        /// This must be supplied.</param>
        /// <param name="languageStr">The language.<br></br>
        /// This must be supplied.</param>
        /// <returns>Information about the specified Theme.</returns>
        public VelnetoRSSWebServicesSchema.ThemeResults GetTheme(string themeId, string languageStr)
        {
            Log.LogDebug("Entering GetTheme() with theme id = \"{0}\", language = \"{1}\".", themeId, languageStr);

            VelnetoRSSWebServicesSchema.ThemeResults themeResults = null;
            ServiceRef.ContentServiceClient svcClient = null;

            try
            {
                // Checked inside the try, so the fault passes through the rethrow catch and is not
                // rewrapped as INTERNAL_ERROR.
                if (themeId == null)
                {
                    Log.LogConcern("GetTheme: null theme id");
                    ContentFault.Throw(ErrorClass.INVALID_DATA, ErrorCode.NULL_THEME_ID, "null theme id");
                }

                if (themeId.Length == 0)
                {
                    Log.LogConcern("GetTheme: empty theme id");
                    ContentFault.Throw(ErrorClass.INVALID_DATA, ErrorCode.NULL_THEME_ID, "empty theme id");
                }

                ServiceRef.Language ssLang = ConvertLanguage(languageStr, false);

                // Themes fetched by ID ignore submitter restrictions through the super submitter.
                string submitterIdToUse = this.SuperSubmitterId;

                svcClient = new ServiceRef.ContentServiceClient();

                ServiceRef.ContentInfo getContentInfoResponse =
                  svcClient.GetContentInfo(submitterIdToUse, ssLang, themeId);

                if (null != getContentInfoResponse)
                {
                    themeResults = new VelnetoRSSWebServicesSchema.ThemeResults();
                    themeResults.Themes = new VelnetoRSSWebServicesSchema.Themes();
                    themeResults.ThemeCount = 1;
                    themeResults.StartingOffset = 0;

                    VelnetoRSSWebServicesSchema.Theme
                        themeResult = PopulateThemeResult(getContentInfoResponse, svcClient, submitterIdToUse, ssLang);

                    themeResults.Themes.Add(themeResult);
                }
            }
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                // Here, we are simply wrapping up the exceptions originating in the RpContentService
                Log.LogErr("GetTheme: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                    ex.Detail.ErrCode, ex.Detail.Message);

                ThrowAsContentFault(ex, themeId, null);

                return null;
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, // exception
                  "GetTheme: Unexpected exception, msg={0}", // msgFormat
                  ex.Message); // msgArgs
                ContentFault.Throw(
                    ErrorClass.INTERNAL_ERROR,
                    ErrorCode.INTERNAL_ERROR,
                    "Unexpected exception");
            }
            finally
            {
                this.Close(svcClient);
            }

            Log.LogDebug("Leaving GetTheme() with theme id = \"{0}\", language = \"{1}\".", themeId, languageStr);

            return themeResults;

        } // GetTheme()

        /// <summary>
        /// Get the list of Themes given a list of filters.
        /// </summary>
        /// <param name="productDescId">This will be max. 100 product IDs that will be used to 
        /// form an "OR" filter which is applied to the overall filter</param>
        /// <param name="submitterId">The submitter ID; the default is used if none is given.</param>
        /// <param name="languageStr">The language</param>
        /// <param name="filters">The list of filters</param>
        /// <param name="startingOffset">An offset into the content list - is the nth item that you
        /// want to start getting.  The first item in the content list has an offset of 0.</param>
        /// <param name="maxNumberToGet">The maximum number of content items that will be returned
        /// (start with startingOffset)</param>
        /// <returns></returns>
        public VelnetoRSSWebServicesSchema.ThemeResults GetThemes(string productDescId, string submitterId, string languageStr, string filters,
            int startingOffset, int maxNumberToGet)
        {
            Log.LogDebug(
                "Entering GetThemes() with productDescId=\"{0}\", submitterId=\"{1}\", language=\"{2}\", filters=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                productDescId, submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            // Unlike the other list methods, this one starts with a non-null result. If the
            // backend returns no response, the caller gets a ThemeResults with no Themes list set
            // rather than null.
            VelnetoRSSWebServicesSchema.ThemeResults themeResults = new VelnetoRSSWebServicesSchema.ThemeResults();
            ServiceRef.ContentServiceClient svcClient = null;

            try
            {
                ServiceRef.Language rpLanguage = ConvertLanguage(languageStr, false);

                // If the submitterId is not specified, use the default
                // The default submitterId will be our kiosk submitterId, which will enable Card Designs
                // as well as Grid and Toolbox Designs created from Velneto.  Card Designs have been validated to
                // contain only card sizes that will fit on our various kiosk and noritsu grid combinations.
                // This will prevent any card design from being selected that is a size that cannot be printed
                // or retailed.
                if (submitterId == null || submitterId.Length == 0)
                {
                    submitterId = this.DefaultSubmitterId;
                }

                svcClient = new ServiceRef.ContentServiceClient();

                // parse the filters
                List<ServiceRef.Filter> svcFilters = CreateFilterList(filters, rpLanguage, svcClient);

                // add produc filters
                AddProductFilters(productDescId, ref svcFilters);

                ServiceRef.GetContentResponse getContentResponse =
                    GetContent(svcClient, submitterId, rpLanguage, svcFilters, startingOffset, maxNumberToGet);

                if (null != getContentResponse)
                {
                    // This replaces the instance created at the top of the method. The Themes list
                    // and counts are set only when the backend answered.
                    themeResults = new VelnetoRSSWebServicesSchema.ThemeResults();
                    themeResults.Themes = new VelnetoRSSWebServicesSchema.Themes();
                    // Total matches across all pages, not only the themes returned here.
                    themeResults.ThemeCount = getContentResponse.AvailableContentCount;
                    themeResults.StartingOffset = getContentResponse.StartingIndex;

                    for (int i = 0; i < getContentResponse.Content.Length; i++)
                    {
                        VelnetoRSSWebServicesSchema.Theme
                            themeResult = PopulateThemeResult(getContentResponse.Content[i], svcClient, submitterId, rpLanguage);

                        themeResults.Themes.Add(themeResult);
                    }

                    // put the default theme first
                    if (getContentResponse.Content.Length > 0)
                    {
                        // The default theme name comes only from the Usage of the first returned
                        // item. It is assumed to apply to the whole page.
                        string defaultThemeName = DefaultThemeName(getContentResponse.Content[0].Usage);
                        if (!String.IsNullOrEmpty(defaultThemeName))
                        {
                            // Moves the default theme to the front and keeps the order of the
                            // rest. For example, with A, B, C on the page and C as the default,
                            // the result is C, A, B. Find returns the first theme whose Name
                            // matches. If the default theme is not on the returned page, the order
                            // stays as the backend sent it.
                            VelnetoRSSWebServicesSchema.Theme foundTheme = themeResults.Themes.Find(x => (x.Name == defaultThemeName));
                            if (null != foundTheme)
                            {
                                themeResults.Themes.Remove(foundTheme);
                                themeResults.Themes.Insert(0, foundTheme);
                            }
                        }
                    }
                }
            }
            catch (System.ServiceModel.FaultException<ServiceRef.ContentServiceFault> ex)
            {
                // Here, we are simply wrapping up the exceptions originating in the RpContentService
                Log.LogErr("GetThemes: FaultException from RpContentService - ErrorCode = {0}, Message = {1}",
                    ex.Detail.ErrCode, ex.Detail.Message);

                if (ex.Detail.ErrCode == ServiceRef.ContentServiceError.BAD_FILTER)
                {
                    ContentFault.Throw(
                        ErrorClass.INVALID_DATA,
                        ErrorCode.INVALID_FILTER,
                        "Invalid filter string \"{0}\"", filters);
                }
                else
                {
                    ThrowAsContentFault(ex, null, submitterId);
                }
            }
            catch (System.ServiceModel.FaultException<ContentFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, // exception
                  "GetThemes: Unexpected exception, msg={0}", // msgFormat
                  ex.Message); // msgArgs
                ContentFault.Throw(
                    ErrorClass.INTERNAL_ERROR,
                    ErrorCode.INTERNAL_ERROR,
                    "Unexpected exception");
            }
            finally
            {
                this.Close(svcClient);
            }

            Log.LogDebug(
                "Leaving GetThemes() with productDescId=\"{0}\", submitterId=\"{1}\", language=\"{2}\", filters=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                productDescId, submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            return themeResults;

        } // GetThemes()

        /// <summary>
        /// Returns general designs for several product IDs at once. Filtering, paging and submitter
        /// defaulting are done by GetDesigns.
        /// </summary>
        public VelnetoRSSWebServicesSchema.ContentResults GetGeneralContentDesigns(string[] productDescIds, string submitterId, string languageStr,
            string filters, int startingOffset, int maxNumberToGet)
        {
            // A null productDescIds array is logged as an empty string so string.Join never
            // receives null.
            Log.LogDebug("Entering GetGeneralContentDesigns() with productDescIds=\"{0}\", submitterId=\"{1}\", language=\"{2}\", filters=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                productDescIds != null ? string.Join(",", productDescIds) : "", submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            // All work is delegated to GetDesigns with a null first argument. This method adds
            // only logging, and any fault from GetDesigns propagates unchanged.
            VelnetoRSSWebServicesSchema.ContentResults results = GetDesigns(null, productDescIds, submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            Log.LogDebug("Leaving GetGeneralContentDesigns() with productDescIds=\"{0}\", submitterId=\"{1}\", language=\"{2}\", filters=\"{3}\", startingOffset={4}, maxNumberToGet={5}.",
                productDescIds != null ? string.Join(",", productDescIds) : "", submitterId, languageStr, filters, startingOffset, maxNumberToGet);

            return results;
        }
        #endregion
    }
}
