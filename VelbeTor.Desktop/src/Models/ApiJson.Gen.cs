/*
 * Supplies System.Text.Json metadata and direct writers for four API models, as part of the
 * ApiJson serializer context. Each public typed property lazily asks the context's Options for the
 * type's metadata and caches it in a backing field. The matching Create_ method builds that
 * metadata, unless the options hold a custom converter for the type. The PropInit helpers describe
 * each property with accessors and nullability, and the SerializeHandler methods write the same
 * objects straight to a Utf8JsonWriter.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace VelbeTor.Desktop.Models
{
    public sealed partial class ApiJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes the six members in a fixed order using the prebuilt PropName_ names, without
        /// consulting per-property metadata, so adding a property to SsoConfigResponse needs a
        /// matching line here.
        /// </summary>
        private void SsoConfigResponseSerializeHandler(Utf8JsonWriter writer, SsoConfigResponse? value)
        {
            // A null model becomes a JSON null rather than an empty object, and the method returns
            // before any object is opened.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Each WriteStartObject must pair with the WriteEndObject below, or the writer is left
            // in an invalid state.
            writer.WriteStartObject();

            writer.WriteBoolean(PropName_enabled, value.Enabled);
            writer.WriteString(PropName_issuer, value.Issuer);
            writer.WriteString(PropName_app_client_id, value.AppClientId);
            writer.WriteBoolean(PropName_local_login_allowed, value.LocalLoginAllowed);
            writer.WriteBoolean(PropName_local_register_allowed, value.LocalRegisterAllowed);
            writer.WriteString(PropName_account_url, value.AccountUrl);

            writer.WriteEndObject();
        }

        public JsonTypeInfo<SsoStatusResponse> SsoStatusResponse
        {
            // The ??= caches the first result; because it is not atomic, concurrent first reads
            // may each resolve metadata, and the last assignment is kept.
            get => _SsoStatusResponse ??= (JsonTypeInfo<SsoStatusResponse>)Options.GetTypeInfo(typeof(SsoStatusResponse));
        }

        private JsonTypeInfo<SsoStatusResponse> Create_SsoStatusResponse(JsonSerializerOptions options)
        {
            // If the options register a converter for SsoStatusResponse, the info built around
            // that converter is used as is and none of the property metadata below is created.
            if (!TryGetTypeInfoForRuntimeCustomConverter<SsoStatusResponse>(options, out JsonTypeInfo<SsoStatusResponse> jsonTypeInfo))
            {
                // The object is built with the parameterless constructor and then filled through
                // setters; property metadata is created only when the initializer is invoked, not
                // here.
                JsonObjectInfoValues<SsoStatusResponse> objectInfo = new JsonObjectInfoValues<SsoStatusResponse>
                {
                    ObjectCreator = () => new SsoStatusResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => SsoStatusResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(SsoStatusResponse).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SsoStatusResponseSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<SsoStatusResponse>(options, objectInfo);
                // Null number handling means the options' setting applies instead of a per-type
                // override.
                jsonTypeInfo.NumberHandling = null;
            }
            // Runs on both branches so the returned info is tied to this context whichever path
            // built it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The array length must equal the number of entries filled below, and the slot order sets
        /// the member order when serialization goes through this metadata.
        /// </summary>
        private static JsonPropertyInfo[] SsoStatusResponsePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            JsonPropertyInfoValues<bool> info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SsoStatusResponse),
                Converter = null,
                Getter = static obj => ((SsoStatusResponse)obj).Enabled,
                Setter = static (obj, value) => ((SsoStatusResponse)obj).Enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enabled",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SsoStatusResponse).GetProperty("Enabled", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), Array.Empty<global::System.Type>(), null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            JsonPropertyInfoValues<bool> info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SsoStatusResponse),
                Converter = null,
                Getter = static obj => ((SsoStatusResponse)obj).Bound,
                Setter = static (obj, value) => ((SsoStatusResponse)obj).Bound = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Bound",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SsoStatusResponse).GetProperty("Bound", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), Array.Empty<global::System.Type>(), null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // AccountUrl is the only reference-typed member of SsoStatusResponse, so it is the
            // only one that gets nullability flags.
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SsoStatusResponse),
                Converter = null,
                Getter = static obj => ((SsoStatusResponse)obj).AccountUrl,
                Setter = static (obj, value) => ((SsoStatusResponse)obj).AccountUrl = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccountUrl",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SsoStatusResponse).GetProperty("AccountUrl", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), Array.Empty<global::System.Type>(), null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Marks AccountUrl as non-nullable for reads and writes, which the serializer can
            // check when the options respect nullable annotations.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes three members in the order enabled, bound, account_url. For example, Enabled
        /// true, Bound false, AccountUrl "x" yields one object with true, false and "x" under those
        /// names.
        /// </summary>
        private void SsoStatusResponseSerializeHandler(Utf8JsonWriter writer, SsoStatusResponse? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteBoolean(PropName_enabled, value.Enabled);
            // The bool members are written as JSON literals, with no number handling involved.
            writer.WriteBoolean(PropName_bound, value.Bound);
            writer.WriteString(PropName_account_url, value.AccountUrl);

            writer.WriteEndObject();
        }

        public JsonTypeInfo<SsoTokenRequest> SsoTokenRequest
        {
            // Same lazy cache as the other typed properties, backed by its own field.
            get => _SsoTokenRequest ??= (JsonTypeInfo<SsoTokenRequest>)Options.GetTypeInfo(typeof(SsoTokenRequest));
        }

        private JsonTypeInfo<SsoTokenRequest> Create_SsoTokenRequest(JsonSerializerOptions options)
        {
            // A converter registered for SsoTokenRequest in the options takes precedence over the
            // object metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<SsoTokenRequest>(options, out JsonTypeInfo<SsoTokenRequest> jsonTypeInfo))
            {
                JsonObjectInfoValues<SsoTokenRequest> objectInfo = new JsonObjectInfoValues<SsoTokenRequest>
                {
                    ObjectCreator = () => new SsoTokenRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => SsoTokenRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(SsoTokenRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SsoTokenRequestSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<SsoTokenRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// SsoTokenRequest has one member, so the array has a single slot.
        /// </summary>
        private static JsonPropertyInfo[] SsoTokenRequestPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SsoTokenRequest),
                Converter = null,
                Getter = static obj => ((SsoTokenRequest)obj).AccessToken,
                Setter = static (obj, value) => ((SsoTokenRequest)obj).AccessToken = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccessToken",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SsoTokenRequest).GetProperty("AccessToken", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), Array.Empty<global::System.Type>(), null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // AccessToken is declared non-nullable in both directions, in the same way as
            // AccountUrl above.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Produces an object with one member, written under the encoded access_token name.
        /// </summary>
        private void SsoTokenRequestSerializeHandler(Utf8JsonWriter writer, SsoTokenRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // The writer always emits this member and does not check it against the non-nullable
            // flag set in the property metadata.
            writer.WriteString(PropName_access_token, value.AccessToken);

            writer.WriteEndObject();
        }

        public JsonTypeInfo<StoredSession> StoredSession
        {
            // Callers read StoredSession metadata through this property, which resolves it on
            // first use and reuses it afterwards.
            get => _StoredSession ??= (JsonTypeInfo<StoredSession>)Options.GetTypeInfo(typeof(StoredSession));
        }

        private JsonTypeInfo<StoredSession> Create_StoredSession(JsonSerializerOptions options)
        {
            // Same precedence rule: a converter for StoredSession in the options replaces the
            // object metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<StoredSession>(options, out JsonTypeInfo<StoredSession> jsonTypeInfo))
            {
                // StoredSession is also built with its parameterless constructor, with members
                // filled in afterwards through its property metadata.
                JsonObjectInfoValues<StoredSession> objectInfo = new JsonObjectInfoValues<StoredSession>
                {
                    ObjectCreator = () => new StoredSession(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => StoredSessionPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(StoredSession).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, Array.Empty<global::System.Type>(), null),
                    SerializeHandler = StoredSessionSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<StoredSession>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            // Records this context as the source of the StoredSession metadata on both branches
            // before returning it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
