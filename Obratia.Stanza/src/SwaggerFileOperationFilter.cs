using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Obratia.Stanza
{
    public class SwaggerFileOperationFilter : IOperationFilter
    {
        readonly string[] _oldFileParams = new[] { "ContentType", "ContentDisposition", "Headers", "Length", "Name", "FileName", "formFile" };

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Exit if no multipart/form-data Request Body is declared for action method
            var requestBodyType = "multipart/form-data";

            if (operation.RequestBody == null ||
                !operation.RequestBody.Content.Any(request => request.Key.Equals(requestBodyType, StringComparison.InvariantCultureIgnoreCase)))
                return;

            requestBodyType = operation.RequestBody.Content.Keys.First(key => key.Equals(requestBodyType, StringComparison.InvariantCultureIgnoreCase));

            // Get IFormFile parameters of the action method
            var formFileParams = context.MethodInfo.GetParameters().Where(parameter => parameter.ParameterType == typeof(IFormFile));

            if (!formFileParams.Any()) return;

            // Get properties of RequestBody without the IFormFile members
            var properties = operation.RequestBody.Content[requestBodyType].Schema.Properties.Where(property => !_oldFileParams.Contains(property.Key)).ToList();

            // Put a single binary File property first
            properties.Insert(0, new KeyValuePair<string, OpenApiSchema>("File", new OpenApiSchema { Type = "string", Format = "binary" }));

            // Assign the properties to RequestBody from the latest
            operation.RequestBody.Content[requestBodyType].Schema.Properties = properties.ToDictionary(k => k.Key, v => v.Value);
        }
    }
}
