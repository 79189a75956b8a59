/*
 * Supplies System.Text.Json metadata and direct writers for StoredSession,
 * TalkSessionActionRequest and TalkSessionItem inside the ApiJson serializer context. The two
 * public type-info properties lazily ask the context's options for metadata and cache it. The
 * create methods either take metadata from a converter the options carry at runtime, or build
 * object metadata from a parameterless constructor, a lazily run property initializer and a
 * serialize handler. Property initializers describe getters, setters, names and nullability for
 * the general read/write path. Serialize handlers write objects straight to a Utf8JsonWriter, and
 * the StoredSession handler nests the UserInfo and conversation-list handlers.
 */
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS0164
#pragma warning disable CS8524
#pragma warning disable CS8600
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS8603
#pragma warning disable CS8604
#pragma warning disable CS8605
#pragma warning disable CS8614
#pragma warning disable CS8625
#nullable disable annotations
#nullable enable warnings
namespace VelbeTor.Desktop.Models
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    public sealed partial class ApiJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property metadata array for StoredSession, which the general metadata path
        /// uses when it reads or writes the type. The array order matters because later lines
        /// address entries by index: index 0 is Token and index 4 is Username. Inserting or
        /// reordering entries would silently move the nullability flags onto other properties.
        /// </summary>
        private static JsonPropertyInfo[] StoredSessionPropInit(JsonSerializerOptions options)
        {
            // Each entry pairs a property name with static getter and setter lambdas that cast the
            // untyped object to StoredSession. JsonPropertyName is null, so the JSON name comes
            // from PropertyName under whatever naming policy the options carry.
            // AttributeProviderFactory looks the property up by name and return type, so renaming
            // or retyping a property must be matched here.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[]
            {
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.StoredSession),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.StoredSession)obj).Token,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.StoredSession)obj).Token = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Token",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.StoredSession).GetProperty("Token", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<long>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.StoredSession),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.StoredSession)obj).ExpiresAt,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.StoredSession)obj).ExpiresAt = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ExpiresAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.StoredSession).GetProperty("ExpiresAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.StoredSession),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.StoredSession)obj).RefreshToken,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.StoredSession)obj).RefreshToken = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "RefreshToken",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.StoredSession).GetProperty("RefreshToken", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<long>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.StoredSession),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.StoredSession)obj).RefreshExpiresAt,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.StoredSession)obj).RefreshExpiresAt = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "RefreshExpiresAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.StoredSession).GetProperty("RefreshExpiresAt", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.StoredSession),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.StoredSession)obj).Username,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.StoredSession)obj).Username = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Username",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.StoredSession).GetProperty("Username", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::VelbeTor.Desktop.Models.UserInfo>
                {
                    // CachedUser's setter has no null-forgiving operator, and this entry is not
                    // among those flagged non-nullable below, so a JSON null read for it is
                    // assigned as null.
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.StoredSession),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.StoredSession)obj).CachedUser,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.StoredSession)obj).CachedUser = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "CachedUser",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.StoredSession).GetProperty("CachedUser", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::VelbeTor.Desktop.Models.UserInfo), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::VelbeTor.Desktop.Models.TalkSessionItem>>
                {
                    // CachedConversations is a List of TalkSessionItem, so its items are read and
                    // written through the TalkSessionItem metadata. It is not flagged non-nullable
                    // either, so a JSON null sets the list reference to null.
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.StoredSession),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.StoredSession)obj).CachedConversations,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.StoredSession)obj).CachedConversations = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "CachedConversations",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.StoredSession).GetProperty("CachedConversations", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::VelbeTor.Desktop.Models.TalkSessionItem>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
            };
            // Only Token (index 0) and Username (index 4) are marked non-nullable on both get and
            // set. When the options respect nullable annotations, null for these two is rejected,
            // while RefreshToken, CachedUser and CachedConversations still accept null. For
            // example, a stored JSON with a null Username fails to load under that setting, but a
            // null RefreshToken loads.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// Direct writer for StoredSession. It writes all seven properties in a fixed order, with
        /// names taken from this class's PropName_ fields rather than from the metadata above. A
        /// change to a property's name or type therefore has to be made in both places to keep the
        /// two paths in agreement.
        /// </summary>
        private void StoredSessionSerializeHandler(Utf8JsonWriter writer, global::VelbeTor.Desktop.Models.StoredSession value)
        {
            // A null session is written as a JSON null literal and no object is opened, which
            // keeps the writer balanced when this handler is called for a nested value.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // This start and the end-object call at the bottom must stay paired; returning between
            // them would leave the writer holding an unclosed object.
            writer.WriteStartObject();
            // If a string property holds null, WriteString writes the name with a JSON null value;
            // no property is skipped on this path.
            writer.WriteString(PropName_token, value.Token);
            // The expiry values are longs written as plain JSON numbers, and with NumberHandling
            // left null they are not quoted. For example, a value of 3600 is written as 3600, not
            // "3600".
            writer.WriteNumber(PropName_expires_at, value.ExpiresAt);
            writer.WriteString(PropName_refresh_token, value.RefreshToken);
            writer.WriteNumber(PropName_refresh_expires_at, value.RefreshExpiresAt);
            writer.WriteString(PropName_username, value.Username);
            // The name is written on its own because the nested handler is called only to write
            // the value that follows it, not a named property.
            writer.WritePropertyName(PropName_cached_user);
            // This method does no null check of its own on CachedUser; the UserInfo handler
            // decides how that value appears in the output.
            UserInfoSerializeHandler(writer, value.CachedUser);
            // The conversation list uses the same name-then-value pairing, with the list and its
            // items written by the list handler.
            writer.WritePropertyName(PropName_cached_conversations);
            ListTalkSessionItemSerializeHandler(writer, value.CachedConversations);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Gets the JSON-serialized type metadata information for the associated type.
        /// </summary>
        public JsonTypeInfo<global::VelbeTor.Desktop.Models.TalkSessionActionRequest> TalkSessionActionRequest
        {
            // Lazily resolves and caches the TalkSessionActionRequest metadata: the first access
            // asks Options.GetTypeInfo, and later accesses reuse the cached field. The ??= is not
            // locked, so two threads on first access may both resolve it, and the later assignment
            // replaces the earlier one.
            get => _TalkSessionActionRequest ??= (JsonTypeInfo<global::VelbeTor.Desktop.Models.TalkSessionActionRequest>)Options.GetTypeInfo(typeof(global::VelbeTor.Desktop.Models.TalkSessionActionRequest));
        }

        /// <summary>
        /// Builds TalkSessionActionRequest metadata for the given options; this is the kind of
        /// object the cached property above holds.
        /// </summary>
        private JsonTypeInfo<global::VelbeTor.Desktop.Models.TalkSessionActionRequest> Create_TalkSessionActionRequest(JsonSerializerOptions options)
        {
            // If the options carry a converter for this type at runtime, its metadata is used and
            // none of the object setup below runs. Only the resolver assignment afterwards applies
            // to both cases.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::VelbeTor.Desktop.Models.TalkSessionActionRequest>(options, out JsonTypeInfo<global::VelbeTor.Desktop.Models.TalkSessionActionRequest> jsonTypeInfo))
            {
                // Instances are created with the parameterless constructor. Property metadata is
                // built on first need by running the initializer with these same options, and
                // SerializeHandler supplies the direct writer for the fast path.
                JsonObjectInfoValues<global::VelbeTor.Desktop.Models.TalkSessionActionRequest> objectInfo = new()
                {
                    ObjectCreator = static () => new global::VelbeTor.Desktop.Models.TalkSessionActionRequest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TalkSessionActionRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.TalkSessionActionRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TalkSessionActionRequestSerializeHandler,
                };

                // CreateObjectInfo combines the values above into type metadata bound to these
                // options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::VelbeTor.Desktop.Models.TalkSessionActionRequest>(options, objectInfo);
                // A null NumberHandling adds no type-level override, so the number handling set on
                // the options, if any, applies to this type.
                jsonTypeInfo.NumberHandling = null;

            }
            // OriginatingResolver is set in both branches, so this context is recorded as the
            // source even when the metadata came from a runtime converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// All three properties are ints, so none needs nullability flags; a JSON null for any of
        /// them cannot be assigned to an int and fails on read.
        /// </summary>
        private static JsonPropertyInfo[] TalkSessionActionRequestPropInit(JsonSerializerOptions options)
        {
            // The array order sets the order the general metadata path uses for these properties:
            // TalkMode, ToFromId, then Action.
            return new JsonPropertyInfo[]
            {
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.TalkSessionActionRequest),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.TalkSessionActionRequest)obj).TalkMode,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.TalkSessionActionRequest)obj).TalkMode = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "TalkMode",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.TalkSessionActionRequest).GetProperty("TalkMode", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.TalkSessionActionRequest),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.TalkSessionActionRequest)obj).ToFromId,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.TalkSessionActionRequest)obj).ToFromId = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ToFromId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.TalkSessionActionRequest).GetProperty("ToFromId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::VelbeTor.Desktop.Models.TalkSessionActionRequest),
                    Converter = null,
                    Getter = static obj => ((global::VelbeTor.Desktop.Models.TalkSessionActionRequest)obj).Action,
                    Setter = static (obj, value) => ((global::VelbeTor.Desktop.Models.TalkSessionActionRequest)obj).Action = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Action",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.TalkSessionActionRequest).GetProperty("Action", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                }),
            };
        }

        /// <summary>
        /// Direct writer for TalkSessionActionRequest: a null request becomes a JSON null, and
        /// otherwise an object holds the three ints as numbers in the order TalkMode, ToFromId,
        /// Action. For example, TalkMode 1, ToFromId 42 and Action 3 yield an object with 1, 42 and
        /// 3 under the names in the three PropName_ fields.
        /// </summary>
        private void TalkSessionActionRequestSerializeHandler(Utf8JsonWriter writer, global::VelbeTor.Desktop.Models.TalkSessionActionRequest value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_talk_mode, value.TalkMode);
            writer.WriteNumber(PropName_to_from_id, value.ToFromId);
            writer.WriteNumber(PropName_action, value.Action);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Gets the JSON-serialized type metadata information for the associated type.
        /// </summary>
        public JsonTypeInfo<global::VelbeTor.Desktop.Models.TalkSessionItem> TalkSessionItem
        {
            // Uses the same lazy, cached lookup as the request property above, for
            // TalkSessionItem, which is the element type of StoredSession.CachedConversations.
            get => _TalkSessionItem ??= (JsonTypeInfo<global::VelbeTor.Desktop.Models.TalkSessionItem>)Options.GetTypeInfo(typeof(global::VelbeTor.Desktop.Models.TalkSessionItem));
        }

        /// <summary>
        /// Follows the same structure as the request factory: a runtime converter takes precedence,
        /// and otherwise object metadata is built from a parameterless constructor, a lazily run
        /// property initializer and a direct writer.
        /// </summary>
        private JsonTypeInfo<global::VelbeTor.Desktop.Models.TalkSessionItem> Create_TalkSessionItem(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::VelbeTor.Desktop.Models.TalkSessionItem>(options, out JsonTypeInfo<global::VelbeTor.Desktop.Models.TalkSessionItem> jsonTypeInfo))
            {
                // The initializer lambda captures options, so the item's properties are created
                // against the same options as the type itself.
                JsonObjectInfoValues<global::VelbeTor.Desktop.Models.TalkSessionItem> objectInfo = new()
                {
                    ObjectCreator = static () => new global::VelbeTor.Desktop.Models.TalkSessionItem(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TalkSessionItemPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::VelbeTor.Desktop.Models.TalkSessionItem).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = TalkSessionItemSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::VelbeTor.Desktop.Models.TalkSessionItem>(options, objectInfo);
                // As for the request type, a null value here leaves number handling to the
                // options.
                jsonTypeInfo.NumberHandling = null;

            }
            // The resolver is recorded after both branches, matching the request factory, so
            // callers can tell the metadata came from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}

#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS0164
#pragma warning restore CS8524
#pragma warning restore CS8600
#pragma warning restore CS8601
#pragma warning restore CS8602
#pragma warning restore CS8603
#pragma warning restore CS8604
#pragma warning restore CS8605
#pragma warning restore CS8614
#pragma warning restore CS8625
