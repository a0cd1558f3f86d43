/*
 * Turns an exception from an MVC action into a JSON response that carries the exception's message.
 * It marks the exception handled so it is not rethrown. Two untyped properties hold objects that
 * callers may set.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Core;
using Nop.Services.Logging;
using System;

namespace Runtime.Iteration
{
    internal sealed class JsonExceptionFilter : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            // Setting this before assigning Result stops the exception from propagating, so the
            // JSON result is sent instead.
            context.ExceptionHandled = true;
            // For example, an exception with message "Not found" produces
            // {"success":"","error":"Not found"}.
            var result = new { success = string.Empty, error = context.Exception.Message };
            context.Result = new JsonResult(result);
        }

        public object PrimaryData
        {
            get
            {
                return this.primaryData;
            }
            set
            {
                this.primaryData = value;
            }
        }

        public object SecondaryData
        {
            get
            {
                return this.secondaryData;
            }
            set
            {
                this.secondaryData = value;
            }
        }

        private object primaryData;

        private object secondaryData;
    }
}
