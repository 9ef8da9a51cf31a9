/*
 * Registers a terminal exception-handler branch in the ASP.NET Core pipeline that mails any caught
 * exception and then redirects the client. The mail goes out through clsMail.SendErrorMail with
 * queuing turned off, and the redirect target is built by HttpContextHelper. Sender and recipient
 * fall back to fixed addresses when the arguments are null or empty.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using EvriTia.Web;
using System.Collections.Generic;

namespace EvriTia
{
    public static class ExceptionMiddlewareExtensions
    {
        public static void ConfigureExceptionHandler(this IApplicationBuilder app, string FromMail=null, string ToMail=null)
        {

            string fromMail = "admin@errors.example";
            string toMail = "admin@errors.example";
            if (!string.IsNullOrEmpty(FromMail))
                fromMail = FromMail;
            if (!string.IsNullOrEmpty(ToMail))
                toMail = ToMail;

            // UseExceptionHandler runs this branch only after an unhandled exception further down
            // the pipeline.
            app.UseExceptionHandler(appError =>
            {
                appError.Run(async context =>
                {
                    context.Response.ContentType = "text/html";
                    var exceptionHandlerPathFeature = context.Features.Get<IExceptionHandlerFeature>();
                    // The feature can be absent, so Error is read null-safely and no mail is sent
                    // without an exception.
                    var ex = exceptionHandlerPathFeature?.Error;
                    if (ex != null)
                    {
                        // Queue false makes SendMail set the SMTP host and send at once instead of
                        // queuing.
                        clsMail.SendErrorMail(ex, fromMail, toMail, Queue: false);
                    }
                    // The redirect runs whether or not a mail was sent, since SendMail reports
                    // send failures as a string instead of throwing.
                    context.Response.Redirect(HttpContextHelper.GetAbsoluteUrlFromRelative("Error"));
                });
            });
        }
    }
}
