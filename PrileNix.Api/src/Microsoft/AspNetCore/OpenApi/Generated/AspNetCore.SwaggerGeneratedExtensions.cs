/*
 * Copies documentation comments (summaries, remarks, parameters, returns, responses, examples)
 * into the OpenAPI document. AddOpenApi registers a "v1" document with two transformers.
 * OperationDocsTransformer decorates each operation from its handler method's comments and from
 * the comments of properties its parameters are bound to. SchemaDocsTransformer decorates schemas
 * from type and property comments. Both look entries up in DocumentationCache.Cache by a
 * normalized id from DocumentationIdHelper and turn example text into JSON through the Parse
 * extension. Operations or schemas without a matching entry are left unchanged.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.AspNetCore.OpenApi;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;

namespace Microsoft.AspNetCore.OpenApi.Generated
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.15.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.15.0")]
    internal sealed class OperationDocsTransformer : IOpenApiOperationTransformer
    {
        public Task TransformAsync(OpenApiOperation operation, OpenApiOperationTransformerContext context, CancellationToken cancellationToken)
        {
            // Find methodInfo
            MethodInfo? methodInfo;
            // Controller actions expose their MethodInfo directly. Other endpoints carry it in
            // endpoint metadata, and SingleOrDefault expects at most one there.
            if (context.Description.ActionDescriptor is ControllerActionDescriptor controllerActionDescriptor)
            {
                methodInfo = controllerActionDescriptor.MethodInfo;
            }
            else
            {
                var methodInfos = context.Description.ActionDescriptor.EndpointMetadata.OfType<MethodInfo>();
                methodInfo = methodInfos.SingleOrDefault();
            }

            // Without a handler method there is no id to look up, so the whole operation,
            // parameter comments included, is left unchanged.
            if (methodInfo is null)
            {
                return Task.CompletedTask;
            }

            // Apply method comments
            var docId = DocumentationIdHelper.CreateDocumentationId(methodInfo);

            // The id is normalized before lookup so it matches the cache's key form.
            if (DocumentationCache.Cache.TryGetValue(DocumentationIdHelper.NormalizeDocId(docId), out var comment))
            {
                if (comment.Summary is { } summary)
                {
                    operation.Summary = summary;
                }

                if (comment.Description is { } description)
                {
                    operation.Description = description;
                }

                // Remarks is assigned after Description, so when both exist the remarks text is
                // what remains.
                if (comment.Remarks is { } remarks)
                {
                    operation.Description = remarks;
                }

                // Each documented parameter is matched by name against the operation's parameters.
                // If none matches, the comment is applied to the request body instead: its
                // description, plus the example on every media type. When several comments go to
                // the body, the last one processed wins.
                if (comment.Parameters is { Count: > 0 })
                {
                    foreach (var parameterComment in comment.Parameters)
                    {
                        var parameterInfo = methodInfo.GetParameters().SingleOrDefault(info => info.Name == parameterComment.Name);
                        var matchingParameter = operation.Parameters?.SingleOrDefault(parameter => parameter.Name == parameterComment.Name);
                        if (matchingParameter != null)
                        {
                            var openApiParameter = UnwrapOpenApiParameter(matchingParameter);
                            openApiParameter.Description = parameterComment.Description;
                            // The example is parsed again for each parameter that has one.
                            if (parameterComment.Example is { } exampleRaw) openApiParameter.Example = exampleRaw.Parse();
                            // Deprecated is copied even when false, replacing any flag set
                            // earlier.
                            openApiParameter.Deprecated = parameterComment.Deprecated;
                        }
                        else if (operation.RequestBody is not null)
                        {
                            operation.RequestBody.Description = parameterComment.Description;
                            if (parameterComment.Example is { } exampleRaw)
                            {
                                var mediaTypeObjs = operation.RequestBody?.Content?.Values;
                                if (mediaTypeObjs is not null)
                                {
                                    foreach (var mediaTypeObj in mediaTypeObjs)
                                    {
                                        mediaTypeObj.Example = exampleRaw.Parse();
                                    }
                                }
                            }
                        }
                    }
                }

                // Returns text is used only when the operation has exactly one response, since
                // only then is the target unambiguous. Otherwise, only the per-code Responses
                // comments below apply.
                if (comment.Returns is { } returns)
                {
                    var responses = operation.Responses;
                    if (responses is not null && responses.Count == 1)
                    {
                        operation.Responses.First().Value.Description = returns;
                    }
                }

                // Responses are matched on their status-code key. A comment with Code "404" sets
                // the "404" response's description, and responses without a comment keep theirs.
                if (comment.Responses is { Count: > 0 })
                {
                    var responses = operation.Responses;
                    if (responses is not null && responses.Count > 0)
                    {
                        foreach (var response in operation.Responses)
                        {
                            var matchingResponse = comment.Responses.SingleOrDefault(xmlResponse => xmlResponse.Code == response.Key);
                            if (matchingResponse != null)
                            {
                                response.Value.Description = matchingResponse.Description;
                            }
                        }
                    }
                }
            }

            // Apply property comments
            foreach (var parameterDescription in context.Description.ParameterDescriptions)
            {
                // Second pass over parameters that the binder built from a property of some
                // container type. Their comments belong to the property, so they are found by the
                // property's own documentation id, not the method's.
                var metadata = parameterDescription.ModelMetadata;
                // Without property metadata, a container type and a property name, no property id
                // can be built.
                if (metadata is not { MetadataKind: ModelMetadataKind.Property } or { ContainerType: null } or { PropertyName: null })
                {
                    continue;
                }

                docId = DocumentationIdHelper.CreateDocumentationId(metadata.ContainerType, metadata.PropertyName);

                if (DocumentationCache.Cache.TryGetValue(DocumentationIdHelper.NormalizeDocId(docId), out comment))
                {
                    // Matched by metadata.Name, the bound name, which need not equal PropertyName.
                    var operationParameter = operation.Parameters?.SingleOrDefault(p => p.Name == metadata.Name);

                    // Summary and value are combined: both present gives "summary\nvalue", only
                    // one present gives that one, neither leaves the text empty or null.
                    var responseText = comment.Summary;

                    if (!string.IsNullOrEmpty(responseText) && !string.IsNullOrEmpty(comment.Value))
                    {
                        responseText += "\n" + comment.Value;
                    }
                    else if (string.IsNullOrEmpty(responseText))
                    {
                        responseText = comment.Value;
                    }

                    // No operation parameter of that name means the property is treated as part of
                    // the request body. Its text replaces the body description, and its first
                    // example goes onto each media type.
                    if (operationParameter is null)
                    {
                        if (operation.RequestBody is not null)
                        {
                            operation.RequestBody.Description = responseText;

                            var exampleRaw = comment.Examples?.FirstOrDefault();
                            if (exampleRaw is not null)
                            {
                                var mediaTypeObjs = operation.RequestBody?.Content?.Values;
                                if (mediaTypeObjs is not null)
                                {
                                    // Parsed once and the same node is assigned to every media
                                    // type.
                                    var example = exampleRaw.Parse();
                                    foreach (var mediaTypeObj in mediaTypeObjs)
                                    {
                                        {
                                            mediaTypeObj.Example = example;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var operationParameterObj = UnwrapOpenApiParameter(operationParameter);
                        if (operationParameterObj is not null)
                        {
                            operationParameterObj.Description = responseText;

                            var exampleRaw = comment.Examples?.FirstOrDefault();
                            if (exampleRaw is not null)
                            {
                                operationParameterObj.Example = exampleRaw.Parse();
                            }
                        }
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// For a reference, the shared target is edited, so the change appears wherever that
        /// component is referenced. A reference without an OpenApiParameter target, or any other
        /// implementation, throws InvalidOperationException.
        /// </summary>
        private static OpenApiParameter UnwrapOpenApiParameter(IOpenApiParameter sourceParameter) => sourceParameter switch
        {
            OpenApiParameterReference openApiParameterRef when openApiParameterRef.Target is OpenApiParameter openApiParameter => openApiParameter,
            OpenApiParameter openApiSchema => openApiSchema,
            _ => throw new InvalidOperationException("The input schema must be an OpenApiParameter or OpenApiParameterReference.")
        };
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.15.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.15.0")]
    internal sealed class SchemaDocsTransformer : IOpenApiSchemaTransformer
    {
        public Task TransformAsync(OpenApiSchema schema, OpenApiSchemaTransformerContext context, CancellationToken cancellationToken)
        {
            // Apply property comments
            if (DocumentationCache.Cache.TryGetValue(DocumentationIdHelper.NormalizeDocId(DocumentationIdHelper.CreateDocumentationId(context.JsonTypeInfo.Type)), out var comment))
            {
                // Summary is assigned even when it is null, which clears any existing description.
                schema.Description = comment.Summary;
                var exampleRawType = comment.Examples?.FirstOrDefault();
                if (exampleRawType is not null)
                {
                    schema.Examples = [
                        exampleRawType.Parse()
                        ];
                }
            }

            // Runs when the schema belongs to a property whose attribute provider is a
            // PropertyInfo. The property's comment then overrides the type-level text set above.
            if (context.JsonPropertyInfo is not null &&
                context.JsonPropertyInfo.AttributeProvider is PropertyInfo propInfo &&
                DocumentationCache.Cache.TryGetValue(DocumentationIdHelper.NormalizeDocId(DocumentationIdHelper.CreateDocumentationId(propInfo)), out var propertyComment))
            {
                var responseText = propertyComment.Summary;

                if (!string.IsNullOrEmpty(responseText) && !string.IsNullOrEmpty(propertyComment.Value))
                {
                    responseText += "\n" + propertyComment.Value;
                }
                else if (string.IsNullOrEmpty(responseText))
                {
                    responseText = propertyComment.Value;
                }

                // When the property type has a schema ID, it is registered as a shared component in
                // the transform pipeline. Applying property-level overrides to that shared schema would
                // incorrectly describe the type itself, so store the documentation in the schema metadata instead.
                if (schema.Metadata is null ||
                    !schema.Metadata.TryGetValue("x-schema-id", out var schemaId) ||
                    string.IsNullOrEmpty(schemaId as string))
                {
                    schema.Description = responseText;
                    var exampleRawProperty = propertyComment.Examples?.FirstOrDefault();
                    if (exampleRawProperty is not null)
                    {
                        schema.Examples = [
                            exampleRawProperty.Parse()
                            ];
                    }
                }
                else
                {
                    // Empty text is not stored, so any earlier "x-ref-description" stays in place.
                    if (!string.IsNullOrEmpty(responseText))
                    {
                        schema.Metadata["x-ref-description"] = responseText;
                    }

                    var exampleRawProperty = propertyComment.Examples?.FirstOrDefault();
                    if (exampleRawProperty is not null)
                    {
                        schema.Metadata["x-ref-example"] = exampleRawProperty.Parse();
                    }
                }
            }
            return Task.CompletedTask;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.15.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.15.0")]
    internal static class JsonNodeExtensions
    {
        /// <summary>
        /// Text that is valid JSON becomes that node, e.g. "42" a number and "{\"id\":1}" an
        /// object. Other text is retried as a JSON string after escaping double quotes, so "hello"
        /// becomes the string hello. A null input, or text that still fails (such as one ending in
        /// a backslash, which then escapes the closing quote), yields null.
        /// </summary>
        public static JsonNode? Parse(this string json)
        {
            if (json is not null)
            {
                try
                {
                    return JsonNode.Parse(json);
                }
                catch (System.Text.Json.JsonException)
                {
                    try
                    {
                        return JsonNode.Parse("\"" + json.Replace("\"", "\\\"") + "\"");
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        return null;
                    }
                }
            }

            return null;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.15.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.15.0")]
    /// <summary>
    /// Provides extensions methods for <see cref="IServiceCollection"/> used for OpenAPI document generation.
    /// </summary>
    internal static class OpenApiServiceExtensions
    {
        /// <summary>
        /// Adds the necessary services for generating an OpenAPI document for an application with the
        /// given <paramref name="services"/> and produces a document named "v1".
        /// </summary>
        /// <param name="services">The <see cref="IServiceCollection"/> where OpenAPI services will be added.</param>
        /// <returns>The <see cref="IServiceCollection"/> so that additional calls can be chained.</returns>
        [SourceLocation(1, "HwrKO5gfq0n4wsaq+4fYcsghAABQcm9ncmFtLmNz")]
        public static IServiceCollection AddOpenApi(this IServiceCollection services)
        {
            // Fixes the document name to "v1" and attaches a new instance of each transformer to
            // that document's options.
            return services.AddOpenApi("v1", options =>
            {
                options.AddSchemaTransformer(new SchemaDocsTransformer());
                options.AddOperationTransformer(new OperationDocsTransformer());
            });
        }
    }

}

namespace System.Runtime.CompilerServices
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.15.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.15.0")]
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class SourceLocationAttribute : Attribute
    {
        /// <summary>
        /// The arguments are discarded, so the attribute only marks methods; AllowMultiple lets one
        /// method carry several.
        /// </summary>
        public SourceLocationAttribute(int version, string data)
        {
        }
    }
}
