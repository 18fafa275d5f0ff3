/*
 * Makes the Web API result helpers for bad request, not found and unauthorized throw
 * ErrorResultException with the matching HTTP status and a message, instead of returning a result
 * object. Any action that calls these helpers stops at that point. The nested
 * ContentParameterBinding lets an action receive the raw request body as HttpContent or as a
 * Stream without formatter deserialization. FromContentAttribute attaches that binding to a
 * parameter or class.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Metadata;
using System.Web.Http.ModelBinding;
using System.Web.Http.Results;

namespace Selvano.ProcessAnalyzer.Service.Api.Controllers
{
    public partial class BaseController : ApiController
    {
        /// <summary>
        /// Newtonsoft serializes the model state dictionary into the message, so the caller sees
        /// the binding errors as JSON.
        /// </summary>
        protected override InvalidModelStateResult BadRequest(ModelStateDictionary modelState)
        {
            throw new ErrorResultException(HttpStatusCode.BadRequest, $"Invalid model state: {JObject.FromObject(modelState)}");
        }

        protected override BadRequestErrorMessageResult BadRequest(string message)
        {
            throw new ErrorResultException(HttpStatusCode.BadRequest, message);
        }

        protected override BadRequestResult BadRequest()
        {
            throw new ErrorResultException(HttpStatusCode.BadRequest, "Bad request");
        }

        protected override NotFoundResult NotFound()
        {
            throw new ErrorResultException(HttpStatusCode.NotFound, "Not found");
        }

        /// <summary>
        /// A call with no arguments lands here, and like the overload below it throws rather than
        /// returning a 401 result.
        /// </summary>
        protected UnauthorizedResult Unauthorized()
        {
            throw new ErrorResultException(HttpStatusCode.Unauthorized, "Unauthorized");
        }

        /// <summary>
        /// The challenges are dropped, so only the thrown status and message describe the failure.
        /// </summary>
        protected override UnauthorizedResult Unauthorized(IEnumerable<AuthenticationHeaderValue> challenges)
        {
            throw new ErrorResultException(HttpStatusCode.Unauthorized, "Unauthorized");
        }

        /// <summary>
        /// Binds HttpContent and Stream parameters
        /// </summary>
        public partial class ContentParameterBinding : FormatterParameterBinding
        {
            /// <summary>
            /// The configured formatters and the body model validator are passed to the base
            /// binding.
            /// </summary>
            public ContentParameterBinding(HttpParameterDescriptor descriptor)
                : base(descriptor, descriptor.Configuration.Formatters, descriptor.Configuration.Services.GetBodyModelValidator())
            {
            }

            public override Task ExecuteBindingAsync(ModelMetadataProvider metadataProvider, HttpActionContext actionContext, CancellationToken cancellationToken)
            {
                HttpActionBinding actionBinding = actionContext.ActionDescriptor.ActionBinding;

                // With more than one bound parameter, or on a GET request, an already completed
                // task is returned and no value is set, so the parameter keeps its default.
                if (actionBinding.ParameterBindings.Length > 1 || actionContext.Request.Method == HttpMethod.Get)
                {
                    var t = new TaskCompletionSource<AsyncVoid>();
                    t.SetResult(new AsyncVoid());

                    return t.Task;
                }

                // This binding belongs to the action, so past the check above there is exactly one
                // binding, and element 0 is this parameter.
                Type type = actionBinding.ParameterBindings[0].Descriptor.ParameterType;

                if (type == typeof(HttpContent))
                {
                    // The content object is handed over unread, and the task returned is already
                    // complete.
                    SetValue(actionContext, actionContext.Request.Content);

                    var result = new TaskCompletionSource<object>();
                    result.SetResult(actionContext.Request.Content);
                    return result.Task;
                }
                else if (type == typeof(Stream))
                {
                    // The stream is read asynchronously and SetValue runs in the continuation. If
                    // the read fails, task.Result rethrows inside it. If the token is cancelled
                    // first, the continuation is skipped.
                    return actionContext.Request.Content.ReadAsStreamAsync().ContinueWith(
                        task =>
                        {
                            SetValue(actionContext, task.Result);
                        }, cancellationToken);
                }
                else
                {
                    // Any other parameter type fails synchronously instead of returning a faulted
                    // task.
                    throw new InvalidOperationException("Only HttpContent and Stream are supported for [FromContent] parameters");
                }
            }
        } // class ContentParameterBinding

        /// <summary>
        /// It can be placed on a class or a parameter, and GetBinding creates a new
        /// ContentParameterBinding for each parameter descriptor.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class | AttributeTargets.Parameter)]
        public sealed class FromContentAttribute : ParameterBindingAttribute
        {
            public override HttpParameterBinding GetBinding(HttpParameterDescriptor parameter)
            {
                // A null descriptor is rejected with ArgumentException, not ArgumentNullException.
                if (parameter == null)
                {
                    throw new ArgumentException("Invalid [FromContent] parameter");
                }
                return new ContentParameterBinding(parameter);
            }
        }
    }
}
