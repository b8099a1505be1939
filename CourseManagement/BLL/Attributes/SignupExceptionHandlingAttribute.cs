/*
 * Turns a SignupException thrown by a Web API action into a 500 response whose plain-text body is
 * the exception message; any other exception goes to the base filter's handling.
 */
using CourseManagement.BLL.Objects;
using CourseManagement.BLL.Resources;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;
using Briretro.Core.Resources;

namespace CourseManagement.BLL.Attributes
{
    public class SignupExceptionHandlingAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Exception is SignupException)
            {
                // Throwing HttpResponseException here makes Web API send this prepared response as
                // the reply.
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent(actionExecutedContext.Exception.Message)
                });
            }

            base.OnException(actionExecutedContext);
        }
    }
}
