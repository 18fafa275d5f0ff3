/*
 * Exposes REST endpoints under api/secrets that create, replace and delete named secure values,
 * all routed through one shared Modify helper. POST asks for a new secret, PUT for an existing
 * one, and DELETE clears one by passing a null value. All three run inside
 * Utils.ProcessCoreInterfaceCall, with the project, type and name passed as extra call details.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class SecretsController : BaseController
    {
        /// <summary>
        /// Request body shared by all three verbs; Value is required on PUT and POST and ignored on
        /// DELETE.
        /// </summary>
        public class SecretModel
        {
            public long? ProjectId;
            public SecureValueStorage.ItemType Type;
            public string Name;
            public string? Value;

            public SecretModel(long? projectId, SecureValueStorage.ItemType type, string name, string? value = null)
            {
                ProjectId = projectId;
                Type = type;
                Name = name;
                Value = value;
            }
        }

        // PUT api/secrets
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        public IActionResult Put([FromBody] SecretModel value)
        {
            // A null value is reserved for deletion, so PUT rejects it before the storage call is
            // made.
            if (value.Value == null) return BadRequest("Unable to use PUT method to set null value to a secret.");
            return Modify(value, "SecretsController.Put", true);
        }

        // POST api/secrets
        [ProcessAnalyzerAuthorize]
        [HttpPost]
        public IActionResult Post([FromBody] SecretModel value)
        {
            if (value.Value == null) return BadRequest("Unable to use POST method to set null value to a secret.");
            return Modify(value, "SecretsController.Post", false);
        }

        // DELETE api/secrets
        [ProcessAnalyzerAuthorize]
        [HttpDelete]
        public IActionResult Delete([FromBody] SecretModel value)
        {
            // Any value sent with a delete is discarded; passing null is what makes this call
            // differ from PUT.
            value.Value = null;
            return Modify(value, "SecretsController.Delete", true);
        }

        /// <summary>
        /// expectSecretToExist is true for PUT and DELETE and false for POST; when SetSecureValue
        /// returns false, the POST case answers 400 and the others answer 404.
        /// </summary>
        private IActionResult Modify(SecretModel value, string functionName, bool expectSecretToExist)
        {
            var projectId = value.ProjectId;
            var type = value.Type;
            var name = value.Name;
            return Utils.ProcessCoreInterfaceCall(
                _ =>
                {
                    var created = Utils.Core.SetSecureValue(projectId, type, name, value.Value, expectSecretToExist);
                    if (!created)
                    {
                        if (!expectSecretToExist)
                            return BadRequest($"Secret {name} of type {type} already exists in project {projectId}.");
                        else
                            return NotFound($"Secret {name} of type {type} does not exist in project {projectId}.");
                    }
                    return Ok();
                },
                Request,
                new Dictionary<string, string>()
                {
                    ["projectId"] = projectId.ToString() ?? "",
                    ["type"] = type.ToString("G"),
                    ["name"] = name,
                },
                new ModelViewId(projectId),
                functionName
            );
        }
    }
}
