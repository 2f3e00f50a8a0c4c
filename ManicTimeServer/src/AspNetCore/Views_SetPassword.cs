/*
 * Renders the set-password page inside the LoginMaster.cshtml layout, with a "header" section that
 * passes user data to the browser as script variables. The section builds a user object from the
 * model's Username and UserDisplayName, a setPasswordType value, and a manicTime object carrying
 * AuthenticationType. Each model value is written with a different treatment: JavaScript-encoded,
 * raw, or HTML-encoded. The body is a container whose ng-include loads
 * js/ng-app/login/setPassword.html.
 */
#pragma warning disable 1591

namespace AspNetCore
{
    #line 1 "/Views/SetPassword.cshtml"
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
    #line 8 "/Views/SetPassword.cshtml"
    using Oblatix.ManicTime.Server.Controllers.WebSite.Login.Model;

    #line default
    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"b0d85e2a9b55403846ffd79d48e08f36b0effe92", @"/Views/SetPassword.cshtml")]
    public class Views_SetPassword : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<SetPasswordHomeModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// CS1998 is suppressed because this method and its section lambda contain no await.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            Layout = "LoginMaster.cshtml";
            BeginContext(246, 2, true);
            WriteLiteral("\r\n");
            EndContext();
            // This lambda runs only when the layout renders "header", so the script it builds is
            // placed wherever the layout puts that section.
            DefineSection("header", async() => {
                BeginContext(264, 113, true);
                WriteLiteral("\r\n    <title>ManicTime Server - Set password</title>\r\n    <script>\r\n        var user = {\r\n            username: \'");
                EndContext();
                BeginContext(378, 24, false);
#line 24 "/Views/SetPassword.cshtml"
                  // The username is JavaScript-encoded and then wrapped in Html.Raw, so Write adds
                  // no HTML encoding on top of it. A null username becomes an empty string, giving
                  // username: ''. A value such as O'Neil has its quote escaped by
                  // JavaScriptEncoder, so it cannot end the single-quoted literal.
                  Write(Html.Raw(JavaScriptEncoder.Default.Encode(Model.Username ?? string.Empty)));

#line default
#line hidden
                EndContext();
                BeginContext(402, 23, true);
                WriteLiteral("\',\r\n            name: \'");
                EndContext();
                BeginContext(426, 31, false);
#line 25 "/Views/SetPassword.cshtml"
               // The display name gets the same treatment as the username. The result sits inside
               // the quotes opened by the preceding literal "name: '".
               Write(Html.Raw(JavaScriptEncoder.Default.Encode(Model.UserDisplayName ?? string.Empty)));

#line default
#line hidden
                EndContext();
                BeginContext(457, 45, true);
                WriteLiteral("\'\r\n        };\r\n        var setPasswordType = ");
                EndContext();
                BeginContext(503, 31, false);
#line 27 "/Views/SetPassword.cshtml"
                         // Casting to object selects Html.Raw(object), which writes the value's
                         // ToString() unencoded and unquoted. The value therefore appears as a
                         // bare script expression after "var setPasswordType =".
                         Write(Html.Raw((object)Model.SetPasswordType));

#line default
#line hidden
                EndContext();
                BeginContext(534, 63, true);
                WriteLiteral(";\r\n        var manicTime = {\r\n            authenticationType: \'");
                EndContext();
                BeginContext(598, 24, false);
#line 29 "/Views/SetPassword.cshtml"
                             // Unlike the two user fields, AuthenticationType goes through plain
                             // Write. It is HTML-encoded rather than JavaScript-encoded before
                             // being placed inside single quotes.
                             Write(Model.AuthenticationType);

#line default
#line hidden
                EndContext();
                BeginContext(622, 30, true);
                WriteLiteral("\'\r\n        };\r\n    </script>\r\n");
                EndContext();
            }
            );
            BeginContext(655, 111, true);
            // This last literal ends at "</div>" with no trailing line break, and its length of
            // 111 matches that text.
            WriteLiteral("\r\n<div class=\"container-fluid\">\r\n    <ng-include src=\"\'js/ng-app/login/setPassword.html\'\"></ng-include>\r\n</div>");
            EndContext();
        }
        #pragma warning restore 1998
        /// <summary>
        /// These injected helpers are assigned by the framework before rendering. Html is typed to
        /// SetPasswordHomeModel, the same model type as the page.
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
        public IHtmlHelper<SetPasswordHomeModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
