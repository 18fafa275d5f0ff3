/*
 * Acts as the Web API global exception handler: for exceptions reaching the top-level catch block
 * it stores the exception in the OWIN environment and replaces the response with an ErrorResult
 * tagged with the request id. The virtual methods run in the chain HandleAsync, ShouldHandle,
 * HandleAsyncCore, HandleCore, so a subclass can override any step.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.ExceptionHandling;
using System.Globalization;
using System.Net.Http;
using System;

namespace Selvano.ProcessAnalyzer.Service
{
    public class ExceptionHandler : IExceptionHandler
    {
        public virtual Task HandleAsync(ExceptionHandlerContext context, CancellationToken cancellationToken)
        {
            if (!ShouldHandle(context))
            {
                return Task.FromResult(0);
            }

            return HandleAsyncCore(context, cancellationToken);
        }

        protected virtual Task HandleAsyncCore(ExceptionHandlerContext context, CancellationToken cancellationToken)
        {
            HandleCore(context);
            return Task.FromResult(0);
        }

        protected virtual void HandleCore(ExceptionHandlerContext context)
        {
            var owinContext = context.Request.GetOwinContext();
            // Storing the exception lets OWIN code outside Web API read it after the response has
            // been replaced.
            owinContext.Set(Constants.EnvironmentPropertyException, context.Exception);

            // A request id that does not parse as a GUID is reported as Guid.Empty instead of
            // failing.
            string requestId = Convert.ToString(owinContext.Environment[Common.Constants.EnvironmentPropertyRequestId], CultureInfo.InvariantCulture);
            Guid requestGuid;

            context.Result = new ErrorResult(
                Guid.TryParse(requestId, out requestGuid) ? requestGuid : Guid.Empty,
                context.ExceptionContext.Request,
                context.Exception
            );
        }

        protected virtual bool ShouldHandle(ExceptionHandlerContext context)
        {
            // Non-top-level catch blocks are skipped and leave context.Result unset, so default
            // handling applies to them.
            return context.CatchBlock.IsTopLevel;
        }
    }
}
