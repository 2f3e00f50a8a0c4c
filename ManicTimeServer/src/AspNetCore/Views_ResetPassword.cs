/*
 * Renders the reset-password page inside the LoginMaster.cshtml layout. ExecuteAsync sets the
 * layout, writes one line break, registers a "header" section and then writes the body. The header
 * section writes a title and an inline script that assigns the model's MailingEnabled value to a
 * global mailingEnabled variable. The body only hosts an ng-include that loads
 * js/ng-app/login/resetPassword.html, so the page's form comes from that client-side template.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    #line 1 "/Views/ResetPassword.cshtml"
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
    #line 8 "/Views/ResetPassword.cshtml"
    using Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

    #line default
    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"20b0dfaee2bdd203576a87d77050e59955a80ab7", @"/Views/ResetPassword.cshtml")]
    public class Views_ResetPassword : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<ResetPasswordHomeModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// CS1998 would warn here because neither this method nor its section lambda contains an
        /// await.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            // Body output is placed inside LoginMaster.cshtml. A defined section appears only
            // where that layout renders it.
            Layout = "LoginMaster.cshtml";
            // Each BeginContext/EndContext pair brackets one write with its position and length in
            // the .cshtml source and whether it is literal text. Here 2 is the length of "\r\n".
            BeginContext(248, 2, true);
            WriteLiteral("\r\n");
            EndContext();
            // The lambda is not run now but when the layout renders "header". Its writes go to
            // that section rather than to the body.
            DefineSection("header", async() => {
                BeginContext(266, 106, true);
                WriteLiteral("    \r\n    <title>ManicTime Server - Reset password</title>\r\n    <script>\r\n            var mailingEnabled =");
                EndContext();
                BeginContext(373, 20, false);
#line 25 "/Views/ResetPassword.cshtml"
                                // Write HTML-encodes the value. It lands between "var
                                // mailingEnabled =" and ";", so it becomes the right-hand side of
                                // a script assignment.
                                Write(Model.MailingEnabled);

#line default
#line hidden
                EndContext();
                BeginContext(393, 18, true);
                WriteLiteral(";\r\n    </script>\r\n");
                EndContext();
            }
            );
            BeginContext(414, 115, true);
            WriteLiteral("\r\n<div class=\"container-fluid\">\r\n    <ng-include src=\"\'js/ng-app/login/resetPassword.html\'\"></ng-include>\r\n</div>\r\n");
            EndContext();
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject properties are set by the framework before ExecuteAsync runs. The private
        /// setters leave the page unable to replace them.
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
        public IHtmlHelper<ResetPasswordHomeModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
