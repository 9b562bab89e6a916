// Stand-in for the Create domain's layout endpoint (CreateDomainLayoutEndpointBaseUrl): a local HTTP server that computes layouts for a size and a layout style.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Velneto.RetailPlatform.Styles;

namespace Stubs.StandIns
{
    /// <summary>
    /// Answers GET ?width=&amp;height=&amp;style= with {"id", "Type":"Layouts", "Layouts":[...]}: one
    /// layout for each count of image holes from 1 to MaxImageHoles, the holes side by side along
    /// the longer side of the container. The style is looked up in the motifs file
    /// (MotifsManager): a style that supports captions gets a caption text layer under each hole,
    /// one that supports journals a text block along the bottom. Requests without the expected
    /// Ocp-Apim-Subscription-Key header get 401, an unknown style 404, a bad size 400, and a
    /// failure (e.g. no motifs file) 500.
    /// </summary>
    public class LayoutEndpointStandIn : HttpStandIn
    {
        const int MaxImageHoles = 3;

        readonly string mSubscriptionKey;

        public LayoutEndpointStandIn(string subscriptionKey)
        {
            mSubscriptionKey = subscriptionKey;
        }

        protected override void Answer(HttpListenerContext context)
        {
            int status = 200;
            string body;
            try
            {
                body = Answer(context.Request, ref status);
            }
            catch (Exception e)
            {
                status = 500;
                body = e.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        string Answer(HttpListenerRequest request, ref int status)
        {
            if (request.Headers["Ocp-Apim-Subscription-Key"] != mSubscriptionKey)
            {
                status = 401;
                return "Access denied due to missing or invalid subscription key.";
            }

            string style = request.QueryString["style"];
            if (!double.TryParse(request.QueryString["width"], NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
                || !double.TryParse(request.QueryString["height"], NumberStyles.Float, CultureInfo.InvariantCulture, out double height)
                || width <= 0 || height <= 0 || string.IsNullOrEmpty(style))
            {
                status = 400;
                return "width, height and style are required";
            }

            ILayoutStyle layoutStyle = MotifsManager.Instance.GetLayoutStyle(style);
            if (layoutStyle == null)
            {
                status = 404;
                return "Unknown layout style " + style;
            }

            var layouts = new List<object>();
            for (int holes = 1; holes <= MaxImageHoles; holes++)
            {
                layouts.Add(ComputeLayout(style, layoutStyle, width, height, holes));
            }
            return JsonConvert.SerializeObject(new { id = style, Type = "Layouts", Layouts = layouts });
        }

        static object ComputeLayout(string style, ILayoutStyle layoutStyle, double width, double height, int holes)
        {
            double margin = Math.Min(width, height) * 0.05;
            var layers = new List<object>();
            int textLayers = 0;

            // The area left for the holes, above the journal block when there is one.
            double areaH = height - 2 * margin;
            if (layoutStyle.SupportsJournal)
            {
                double journalH = areaH * 0.2;
                areaH -= journalH + margin;
                layers.Add(Layer("Text", margin, height - margin - journalH, width - 2 * margin, journalH, "Journal"));
                textLayers++;
            }

            bool sideBySide = width >= height;
            double cellW = sideBySide ? (width - (holes + 1) * margin) / holes : width - 2 * margin;
            double cellH = sideBySide ? areaH : (areaH - (holes - 1) * margin) / holes;
            double captionH = layoutStyle.SupportsCaption ? cellH * 0.15 : 0;
            for (int i = 0; i < holes; i++)
            {
                double x = sideBySide ? margin + i * (cellW + margin) : margin;
                double y = sideBySide ? margin : margin + i * (cellH + margin);
                layers.Add(Layer("Image", x, y, cellW, cellH - captionH, null));
                if (layoutStyle.SupportsCaption)
                {
                    layers.Add(Layer("Text", x, y + cellH - captionH, cellW, captionH, "Caption"));
                    textLayers++;
                }
            }

            return new
            {
                Id = style + "." + holes,
                NumImageLayers = holes,
                NumTextLayers = textLayers,
                Width = width,
                Height = height,
                Layers = layers
            };
        }

        static object Layer(string type, double x, double y, double w, double h, string placement)
        {
            return new
            {
                Type = type,
                ViewportLoc = new { X = Math.Round(x, 2), Y = Math.Round(y, 2), W = Math.Round(w, 2), H = Math.Round(h, 2) },
                SuggestedAttributes = placement == null ? null : new { ContentPlacement = placement }
            };
        }
    }
}
