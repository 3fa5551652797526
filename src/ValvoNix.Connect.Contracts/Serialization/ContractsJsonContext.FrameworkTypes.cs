/*
 * Provides JSON serialization metadata for the framework types that the contract models use:
 * read-only lists of JsonElement, Uri and string, and the DateTimeOffset, JsonElement, Uri, int,
 * int?, long, long? and string values, and maps each requested Type to the factory that builds its
 * metadata. Requests come through the explicit IJsonTypeInfoResolver.GetTypeInfo, which compares
 * the type exactly and calls the matching Create_ method. Each Create_ method first looks for a
 * converter the caller registered in options.Converters and, only if none matches, falls back to
 * the library's built-in converter or collection handling, then stamps the result with this
 * context. The typed properties fetch metadata through Options once and keep it in their backing
 * fields, and the list writers reuse those properties for their elements. Any type outside the
 * list yields null so that other resolvers in a chain can answer.
 */
#pragma warning disable

namespace ValvoNix.Connect.Contracts.Serialization;

public sealed partial class ContractsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// The source-generated options associated with this context.
    /// </summary>
    protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

    /// <summary>
    /// Initializes a new instance of the <see cref="ContractsJsonContext"/> class.
    /// </summary>
    public ContractsJsonContext() : base(null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ContractsJsonContext"/> class with a given configuration.
    /// </summary>
    /// <param name="options">The runtime options to use when generating(/specifying) options.</param>
    public ContractsJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
    {
    }
    /// <summary>
    /// Builds metadata for IReadOnlyList&lt;JsonElement&gt;; a matching converter in the options
    /// takes priority over the built-in collection handling.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::System.Text.Json.JsonElement>> Create_IReadOnlyListJsonElement(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When a registered converter claims this list type, the whole block is skipped and the
        // converter-backed metadata from the helper is used as is.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::System.Text.Json.JsonElement>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::System.Text.Json.JsonElement>> jsonTypeInfo))
        {
            // ObjectCreator stays null because an interface type cannot be constructed directly;
            // SerializeHandler supplies the hand-written writer below.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.Text.Json.JsonElement>> objectInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListJsonElementSerializeHandler
            };

            // The second type argument names the element type, so the library knows each item is a
            // JsonElement when it walks the sequence.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::System.Text.Json.JsonElement>, global::System.Text.Json.JsonElement>(options, objectInfo);
            // Assigning default leaves the list with no number-handling override of its own.
            jsonTypeInfo.NumberHandling = default;
        }

        // Runs on both branches, so even metadata built around a caller's converter is recorded as
        // coming from this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes the list as a JSON array; a null list becomes the literal null rather than an empty
    /// array, so [] and null stay distinct on the wire.
    /// </summary>
    private void IReadOnlyListJsonElementSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::System.Text.Json.JsonElement>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // An empty list still produces both brackets, giving [].
        writer.WriteStartArray();

        foreach (global::System.Text.Json.JsonElement item in value)
        {
            // Each element goes through this context's JsonElement metadata, so a registered
            // JsonElement converter, if any, also applies to items inside the list.
            global::System.Text.Json.JsonSerializer.Serialize(writer, item, JsonElement);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::System.Uri>> IReadOnlyListUri
    {
        // The first read asks Options for the metadata, which for this context reaches
        // Create_IReadOnlyListUri through the resolver, casts it to the generic form and keeps it
        // in _IReadOnlyListUri; later reads return the stored instance without asking again.
        get => _IReadOnlyListUri ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::System.Uri>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Uri>));
    }

    /// <summary>
    /// Same pattern as the JsonElement list: a registered converter wins, otherwise collection
    /// metadata with the Uri writer below is built.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::System.Uri>> Create_IReadOnlyListUri(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::System.Uri>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::System.Uri>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.Uri>> objectInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListUriSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::System.Uri>, global::System.Uri>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Emits null for a null list and otherwise an array with one entry per Uri, in list order.
    /// </summary>
    private void IReadOnlyListUriSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::System.Uri>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        foreach (global::System.Uri item in value)
        {
            // Items are written through the Uri property's metadata, so each Uri gets the same
            // converter as a standalone Uri value.
            global::System.Text.Json.JsonSerializer.Serialize(writer, item, Uri);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString
    {
        // Cached on first access in _IReadOnlyListString; the ??= means a later read never
        // re-queries Options once a value is stored.
        get => _IReadOnlyListString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>));
    }

    /// <summary>
    /// Same structure as the other list factories, with string as the element type.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> objectInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListStringSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Unlike the other two list writers, this one writes each string straight to the writer
    /// instead of routing it through the String metadata.
    /// </summary>
    private void IReadOnlyListStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        foreach (string item in value)
        {
            // Because this call bypasses the String property, a string converter registered in the
            // options does not shape the items written here.
            writer.WriteStringValue(item);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
    {
        // Cached in _DateTimeOffset after the first lookup through Options.
        get => _DateTimeOffset ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The generic argument is inferred from the out variable, so the helper checks
        // options.Converters for DateTimeOffset.
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
        {
            // Without a registered converter, the library's own DateTimeOffset converter is used.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement
    {
        // Also read by IReadOnlyListJsonElementSerializeHandler for every list item, so that
        // writer depends on this metadata resolving.
        get => _JsonElement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> Create_JsonElement(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> jsonTypeInfo))
        {
            // Falls back to the library's JsonElement converter, which writes the element's
            // content as it stands.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.JsonElementConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Uri> Uri
    {
        // Also used by IReadOnlyListUriSerializeHandler for each item.
        get => _Uri ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Uri>)Options.GetTypeInfo(typeof(global::System.Uri));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Uri> Create_Uri(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Uri> jsonTypeInfo))
        {
            // Falls back to the library's Uri converter when no registered converter claims Uri.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Uri>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UriConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
    {
        // Cached in _Int32 after the first lookup.
        get => _Int32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32
    {
        // Cached in _NullableInt32; int? is looked up as its own type, separate from int.
        get => _NullableInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered for int? itself takes priority over the nullable wrapper built
        // below.
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo))
        {
            // The int? converter is obtained from the options for the underlying int, rather than
            // naming a fixed converter as the non-nullable factories do.
            global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
    {
        get => _Int64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> NullableInt64
    {
        // Cached in _NullableInt64 after the first lookup.
        get => _NullableInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>)Options.GetTypeInfo(typeof(long?));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> Create_NullableInt64(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> jsonTypeInfo))
        {
            // As for int?, the long? converter is derived through the options for the underlying
            // long.
            global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long?>(options, converter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
    {
        // Cached in _String after the first lookup.
        get => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
        {
            // Falls back to the library's string converter.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <inheritdoc/>
    public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
    {
        // Uses the Try form, so a type the options cannot resolve gives null from this override
        // instead of an exception.
        Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
        return typeInfo;
    }

    /// <summary>
    /// Returns true with value metadata wrapped around the first matching registered converter, or
    /// false with a null out value so the caller builds its own metadata; for list types a true
    /// result replaces the collection handling entirely.
    /// </summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        // The converter is looked up for the exact metadata type, so for IReadOnlyList<string>
        // only a converter that claims that list type matches, not one for string.
        global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (converter != null)
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
            return true;
        }

        // The out value must be assigned on every path; callers only read it after a true result
        // or after replacing it.
        jsonTypeInfo = null;
        return false;
    }

    /// <summary>
    /// Scans options.Converters in index order and returns the first non-null entry whose
    /// CanConvert accepts the type, so registration order decides conflicts; with two Uri
    /// converters at indexes 0 and 3, index 0 wins and index 3 is never consulted.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        for (int i = 0; i < options.Converters.Count; i++)
        {
            global::System.Text.Json.Serialization.JsonConverter? runtimeConverter = options.Converters[i];
            // Null entries in the converter list are skipped rather than dereferenced.
            if (runtimeConverter != null && runtimeConverter.CanConvert(type))
            {
                // validateCanConvert is false because CanConvert was just checked on the line
                // above.
                return ExpandConverter(type, runtimeConverter, options, validateCanConvert: false);
            }
        }

        // Null signals that no registered converter applies and the built-in path should be used.
        return null;
    }

    /// <summary>
    /// Turns a converter into one usable for the given type: plain converters pass through, and
    /// factories are asked to produce a concrete converter.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
    {
        // Only reached when validateCanConvert is true; the lookup above always passes false.
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new global::System.InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
        }

        // A factory cannot serialize values itself, so it must be asked for a converter built for
        // this exact type.
        if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
        {
            converter = factory.CreateConverter(type, options)!;
            // The null-forgiving operator on the line above only silences the compiler; this check
            // is what actually rejects a null result or a factory that returns another factory.
            if (converter is null or global::System.Text.Json.Serialization.JsonConverterFactory)
            {
                throw new global::System.InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
            }
        }

        // A non-factory converter is returned unchanged.
        return converter;
    }

    /// <summary>
    /// Explicit interface implementation used when the options resolve a type through this context;
    /// each branch compares Type objects for equality, so a derived class or a different collection
    /// type such as List&lt;string&gt; matches nothing here. Each call builds a new metadata
    /// instance, and storing it is left to the typed properties and the caller.
    /// </summary>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        // The contract types from the Config, Health, Notices, Trust and Updates namespaces are
        // checked first, each sending to its own Create_ method.
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.AppVersion))
        {
            return Create_AppVersion(options);
        }

        // The nullable form of AppVersion is matched separately from the plain form and uses its
        // own factory.
        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.AppVersion?))
        {
            return Create_NullableAppVersion(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.BootstrapSource))
        {
            return Create_BootstrapSource(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.ConfigChannel))
        {
            return Create_ConfigChannel(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.ConfigProfile))
        {
            return Create_ConfigProfile(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.EndpointClass))
        {
            return Create_EndpointClass(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.EndpointConfig))
        {
            return Create_EndpointConfig(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.EndpointDescriptor))
        {
            return Create_EndpointDescriptor(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.NetworkScope))
        {
            return Create_NetworkScope(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Config.ResolverPolicy))
        {
            return Create_ResolverPolicy(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Health.AppHealthResponse))
        {
            return Create_AppHealthResponse(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Notices.AppNotice))
        {
            return Create_AppNotice(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Notices.LocalizedText))
        {
            return Create_LocalizedText(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Notices.NoticeAction))
        {
            return Create_NoticeAction(options);
        }

        // ServiceMode is written without a namespace, so it resolves through this file's namespace
        // and using scope.
        if (type == typeof(ServiceMode))
        {
            return Create_ServiceMode(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Trust.PublicJwk))
        {
            return Create_PublicJwk(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Trust.RecoveryBundle))
        {
            return Create_RecoveryBundle(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Trust.RootKey))
        {
            return Create_RootKey(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy))
        {
            return Create_RootPolicy(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization))
        {
            return Create_SignerAuthorization(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Updates.UpdateManifest))
        {
            return Create_UpdateManifest(options);
        }

        if (type == typeof(global::ValvoNix.Connect.Contracts.Updates.UpdatePackage))
        {
            return Create_UpdatePackage(options);
        }

        // Read-only lists of contract types have their own branches; only the IReadOnlyList<T>
        // interface type itself matches, not concrete list types.
        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Config.BootstrapSource>))
        {
            return Create_IReadOnlyListBootstrapSource(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Config.EndpointDescriptor>))
        {
            return Create_IReadOnlyListEndpointDescriptor(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.RootKey>))
        {
            return Create_IReadOnlyListRootKey(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization>))
        {
            return Create_IReadOnlyListSignerAuthorization(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Updates.UpdatePackage>))
        {
            return Create_IReadOnlyListUpdatePackage(options);
        }

        // From here on the branches cover the framework types whose factories appear in this file.
        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Text.Json.JsonElement>))
        {
            return Create_IReadOnlyListJsonElement(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Uri>))
        {
            return Create_IReadOnlyListUri(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>))
        {
            return Create_IReadOnlyListString(options);
        }

        // Scalar framework types follow; int and int?, long and long? are separate entries because
        // each nullable form is its own Type.
        if (type == typeof(global::System.DateTimeOffset))
        {
            return Create_DateTimeOffset(options);
        }

        if (type == typeof(global::System.Text.Json.JsonElement))
        {
            return Create_JsonElement(options);
        }

        if (type == typeof(global::System.Uri))
        {
            return Create_Uri(options);
        }

        if (type == typeof(int))
        {
            return Create_Int32(options);
        }

        if (type == typeof(int?))
        {
            return Create_NullableInt32(options);
        }

        if (type == typeof(long))
        {
            return Create_Int64(options);
        }

        if (type == typeof(long?))
        {
            return Create_NullableInt64(options);
        }

        if (type == typeof(string))
        {
            return Create_String(options);
        }

        // Null tells the caller this resolver has no metadata for the type, so a chained resolver,
        // if any, gets a chance to supply it.
        return null;
    }
}
