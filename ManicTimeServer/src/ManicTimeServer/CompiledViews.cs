using Microsoft.AspNetCore.Razor.Hosting;

// The hand-written view classes in src/AspNetCore, found by their view paths.
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_ResetPassword), "mvc.1.0.view", "/Views/ResetPassword.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_SharedReport), "mvc.1.0.view", "/Views/SharedReport.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_SetPassword), "mvc.1.0.view", "/Views/SetPassword.cshtml")]
