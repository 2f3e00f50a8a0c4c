/*
 * Renders a shared report page inside the Master.cshtml layout. The "header" section writes a
 * title built from the model's Title, plus a script that creates a global manicTime object. That
 * script sets manicTime.isSharedReport to true and assigns the model's Settings text to
 * manicTime.settings. The body is a container under the sharedReportContainerController Angular
 * controller, holding a navbar brand link, a toaster-container element, an ng-include of
 * js/ng-app/sharedReports/container.html and an empty footer column.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    #line 1 "/Views/SharedReport.cshtml"
    using System.Threading.Tasks;

    #line default
    #line hidden
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text.Encodings.Web;
    using global::Microsoft.AspNetCore.Html;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Mvc.TagHelpers;
    #line 8 "/Views/SharedReport.cshtml"
    using ManicTimeServer.Controllers;

    #line default
    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"638766dd88401003beed787945b828cda221be88", @"/Views/SharedReport.cshtml")]
    public class Views_SharedReport : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<SharedReportHomeModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// No await appears in this method or its section, which is why CS1998 is disabled around
        /// it.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Unlike the two login pages, no literal is written before DefineSection. The body
            // output starts directly with the container div.
            Layout = "Master.cshtml";
            // The section body runs when Master.cshtml renders "header", not at this point in
            // ExecuteAsync.
            DefineSection("header", async() => {
                BeginContext(113, 32, true);
                WriteLiteral("\r\n    <title>ManicTime Server - ");
                EndContext();
                BeginContext(146, 11, false);
#line 29 "/Views/SharedReport.cshtml"
                                                // Title is HTML-encoded by Write, so markup
                                                // characters in it show as text after "ManicTime
                                                // Server - " in the title.
                                                Write(Model.Title);

#line default
#line hidden
                EndContext();
                BeginContext(157, 124, true);
                WriteLiteral("</title>\r\n    <script>\r\n        var manicTime = {};\r\n        manicTime.isSharedReport = true;\r\n        manicTime.settings = ");
                EndContext();
                BeginContext(282, 24, false);
#line 32 "/Views/SharedReport.cshtml"
                        // Settings is written through Html.Raw without any encoding. Its text
                        // becomes the expression assigned to manicTime.settings, so it must
                        // already be valid script, for example a JSON object literal, or the
                        // inline script fails to parse.
                        Write(Html.Raw(Model.Settings));

#line default
#line hidden
                EndContext();
                BeginContext(306, 18, true);
                WriteLiteral(";\r\n    </script>\r\n");
                EndContext();
            }
            );
            BeginContext(327, 502, true);
            // The navbar brand links to "#/", a client-side route. The footer's right-aligned
            // column is written empty.
            WriteLiteral(@"<div ng-controller=""sharedReportContainerController"" class=""container-fluid"">
    <nav class=""navbar navbar-main"" role=""navigation"">
        <a class=""navbar-brand"" href=""#/"">
            <div class=""logo-color""></div>
        </a>
    </nav>
    <toaster-container></toaster-container>
    <ng-include src=""'js/ng-app/sharedReports/container.html'""></ng-include>
    <footer class=""row"">
        <div class=""col-sm-6 pull-right text-right top-buffer"">
        </div>
    </footer>
</div>
");
            EndContext();
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject marks each of these properties for the framework to fill before ExecuteAsync
        /// runs. Html is bound to SharedReportHomeModel.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<SharedReportHomeModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
