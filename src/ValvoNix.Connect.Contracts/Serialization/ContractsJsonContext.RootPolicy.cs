/*
 * Supplies System.Text.Json metadata for RootPolicy and SignerAuthorization so both can be read
 * and written without reflection-driven member discovery. For RootPolicy, RootPolicyPropInit
 * describes eight required, init-only properties, RootPolicyCtorParamInit lists the same eight
 * values by position for building the object while reading, and RootPolicySerializeHandler writes
 * the object directly to a Utf8JsonWriter. The property index, the parameter Position and the slot
 * in the creator's args array must all line up. SignerAuthorization gets a lazily cached
 * JsonTypeInfo property and a factory, Create_SignerAuthorization, which that property reaches
 * through Options.GetTypeInfo.
 */
namespace ValvoNix.Connect.Contracts.Serialization
{
    using System;
    using System.Buffers;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using ValvoNix.Connect.Contracts.Config;
    using ValvoNix.Connect.Contracts.Trust;

    public sealed partial class ContractsJsonContext
    {
        /// <summary>
        /// Builds one descriptor per RootPolicy property, in declaration order. Each getter casts
        /// the boxed object to RootPolicy. Each setter throws InvalidOperationException because the
        /// properties are init-only, so values read from JSON reach a new instance only through the
        /// creator's argument array. Every entry is marked IsRequired, so a JSON object that lacks
        /// any of the eight members fails deserialization with a JsonException instead of leaving a
        /// default value.
        /// </summary>
        private static JsonPropertyInfo[] RootPolicyPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of slots filled below (0 to 7). Adding a
            // property means raising this size and adding a matching entry in
            // RootPolicyCtorParamInit at the same position.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[8];

            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy),
                Converter = null,
                Getter = static obj => ((global::ValvoNix.Connect.Contracts.Trust.RootPolicy)obj).SchemaVersion,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SchemaVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy).GetProperty("SchemaVersion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<System.Type>(), null),
            };
            // A null Converter with null NumberHandling means the options' built-in int converter
            // and number policy apply. A JSON null for this non-nullable int is rejected by that
            // converter regardless of IsRequired.
            JsonPropertyInfo objectInfo0 = JsonMetadataServices.CreatePropertyInfo(options, info0);
            objectInfo0.IsRequired = true;
            properties[0] = objectInfo0;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy),
                Converter = null,
                Getter = static obj => ((global::ValvoNix.Connect.Contracts.Trust.RootPolicy)obj).AppId,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AppId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy).GetProperty("AppId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            JsonPropertyInfo objectInfo1 = JsonMetadataServices.CreatePropertyInfo(options, info1);
            objectInfo1.IsRequired = true;
            // Both flags are false, so a null AppId is treated as an error rather than a valid
            // value. When the options enforce nullable annotations, a null on read or write raises
            // JsonException. The handler below also checks for null explicitly while writing.
            objectInfo1.IsGetNullable = false;
            objectInfo1.IsSetNullable = false;
            properties[1] = objectInfo1;

            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy),
                Converter = null,
                Getter = static obj => ((global::ValvoNix.Connect.Contracts.Trust.RootPolicy)obj).RootVersion,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RootVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy).GetProperty("RootVersion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<System.Type>(), null),
            };
            JsonPropertyInfo objectInfo2 = JsonMetadataServices.CreatePropertyInfo(options, info2);
            objectInfo2.IsRequired = true;
            properties[2] = objectInfo2;

            // With no custom converter, the built-in DateTimeOffset converter applies, which reads
            // and writes ISO 8601 text and keeps the offset. The same applies to ExpiresAt below.
            var info3 = new JsonPropertyInfoValues<DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy),
                Converter = null,
                Getter = static obj => ((global::ValvoNix.Connect.Contracts.Trust.RootPolicy)obj).IssuedAt,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IssuedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy).GetProperty("IssuedAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, typeof(System.DateTimeOffset), System.Array.Empty<System.Type>(), null),
            };
            JsonPropertyInfo objectInfo3 = JsonMetadataServices.CreatePropertyInfo(options, info3);
            objectInfo3.IsRequired = true;
            properties[3] = objectInfo3;

            var info4 = new JsonPropertyInfoValues<DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy),
                Converter = null,
                Getter = static obj => ((global::ValvoNix.Connect.Contracts.Trust.RootPolicy)obj).ExpiresAt,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy).GetProperty("ExpiresAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, typeof(System.DateTimeOffset), System.Array.Empty<System.Type>(), null),
            };
            JsonPropertyInfo objectInfo4 = JsonMetadataServices.CreatePropertyInfo(options, info4);
            objectInfo4.IsRequired = true;
            properties[4] = objectInfo4;

            var info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy),
                Converter = null,
                Getter = static obj => ((global::ValvoNix.Connect.Contracts.Trust.RootPolicy)obj).Threshold,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Threshold",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy).GetProperty("Threshold", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, typeof(int), System.Array.Empty<System.Type>(), null),
            };
            JsonPropertyInfo objectInfo5 = JsonMetadataServices.CreatePropertyInfo(options, info5);
            objectInfo5.IsRequired = true;
            properties[5] = objectInfo5;

            // The declared type is an interface. On read, System.Text.Json materialises
            // IReadOnlyList<T> as a List<T> and fills each element using RootKey's own metadata.
            var info6 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.RootKey>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy),
                Converter = null,
                Getter = static obj => ((global::ValvoNix.Connect.Contracts.Trust.RootPolicy)obj).RootKeys,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RootKeys",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy).GetProperty("RootKeys", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.RootKey>), System.Array.Empty<System.Type>(), null),
            };
            // Like AppId, RootKeys is required and non-nullable. A present but empty array still
            // passes, because only absence or null is rejected here.
            JsonPropertyInfo objectInfo6 = JsonMetadataServices.CreatePropertyInfo(options, info6);
            objectInfo6.IsRequired = true;
            objectInfo6.IsGetNullable = false;
            objectInfo6.IsSetNullable = false;
            properties[6] = objectInfo6;

            var info7 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy),
                Converter = null,
                Getter = static obj => ((global::ValvoNix.Connect.Contracts.Trust.RootPolicy)obj).Signers,
                Setter = static (obj, value) => throw new System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Signers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ValvoNix.Connect.Contracts.Trust.RootPolicy).GetProperty("Signers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization>), System.Array.Empty<System.Type>(), null),
            };
            JsonPropertyInfo objectInfo7 = JsonMetadataServices.CreatePropertyInfo(options, info7);
            objectInfo7.IsRequired = true;
            objectInfo7.IsGetNullable = false;
            objectInfo7.IsSetNullable = false;
            properties[7] = objectInfo7;
            return properties;
        }

        /// <summary>
        /// Writes RootPolicy directly, without the per-property descriptors. A null root value
        /// becomes a JSON null literal. The member order is fixed: schema version, app id, root
        /// version, issue and expiry times, threshold, keys, signers. The names written come from
        /// the PropName_ fields, not from the PropertyName strings above.
        /// </summary>
        private void RootPolicySerializeHandler(Utf8JsonWriter writer, global::ValvoNix.Connect.Contracts.Trust.RootPolicy? value)
        {
            // Keeps the throw in a separate local function so the write path stays short. The
            // message always names the type as RootPolicy, whichever property failed.
            static void ThrowPropertyNullException(string propertyName)
            {
                // Reached only after WriteStartObject and any earlier members have been emitted,
                // so the writer is left inside an unfinished object when this fires.
                throw new JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "RootPolicy"));
            }

            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_schemaVersion, value.SchemaVersion);
            {
                // The property is read once into a local, so the null check and the write see the
                // same value.
                string? __value_appId = value.AppId;
                if (__value_appId == null)
                {
                    ThrowPropertyNullException("appId");
                }
                writer.WriteString(PropName_appId, __value_appId);
            }
            writer.WriteNumber(PropName_rootVersion, value.RootVersion);
            // Both DateTimeOffset values are written as JSON strings in the writer's ISO 8601
            // round-trip form, keeping the offset.
            writer.WriteString(PropName_issuedAt, value.IssuedAt);
            writer.WriteString(PropName_expiresAt, value.ExpiresAt);
            writer.WriteNumber(PropName_threshold, value.Threshold);
            {
                // Same read-once-then-check pattern as AppId. A null list throws before the
                // property name is written, so no dangling name reaches the output.
                global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.RootKey>? __value_rootKeys = value.RootKeys;
                if (__value_rootKeys == null)
                {
                    ThrowPropertyNullException("rootKeys");
                }
                // The property name must be written before the list handler is called, because
                // that handler writes only the array value itself.
                writer.WritePropertyName(PropName_rootKeys);
                IReadOnlyListRootKeySerializeHandler(writer, __value_rootKeys);
            }
            {
                // Signers follows the same rule as RootKeys. An empty list is written as an empty
                // array, and only null throws.
                global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization>? __value_signers = value.Signers;
                if (__value_signers == null)
                {
                    ThrowPropertyNullException("signers");
                }
                writer.WritePropertyName(PropName_signers);
                IReadOnlyListSignerAuthorizationSerializeHandler(writer, __value_signers);
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the eight values the creator needs, in the same order as RootPolicyPropInit.
        /// IsMemberInitializer marks each value as an init-only member assigned in an object
        /// initializer rather than a true constructor argument. While reading, the serializer
        /// places each JSON value at args[Position]. For example, Threshold lands at args[5], and a
        /// creator that expects it elsewhere would fail its cast.
        /// </summary>
        private static JsonParameterInfoValues[] RootPolicyCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Name matches PropertyName in the property descriptor. The serializer pairs
                // parameters with properties by this name, so the two must stay identical when
                // renaming.
                Name = "SchemaVersion",
                ParameterType = typeof(int),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "AppId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "RootVersion",
                ParameterType = typeof(int),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "IssuedAt",
                ParameterType = typeof(System.DateTimeOffset),
                Position = 3,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "ExpiresAt",
                ParameterType = typeof(System.DateTimeOffset),
                Position = 4,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Threshold",
                ParameterType = typeof(int),
                Position = 5,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "RootKeys",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.RootKey>),
                Position = 6,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Signers",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization>),
                Position = 7,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };

        /// <summary>
        /// Returns cached metadata for SignerAuthorization. On first access, Options.GetTypeInfo
        /// resolves the info, which ends in Create_SignerAuthorization for this context, and the
        /// result is stored in the backing field. The ??= is not locked, so two threads racing on
        /// first use can both run the lookup, and the later assignment wins.
        /// </summary>
        public JsonTypeInfo<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization> SignerAuthorization
        {
            get => _SignerAuthorization ??= (JsonTypeInfo<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization>)Options.GetTypeInfo(typeof(global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization));
        }

        private JsonTypeInfo<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization> Create_SignerAuthorization(JsonSerializerOptions options)
        {
            // If the options carry a custom converter for SignerAuthorization, that converter's
            // type info is used as-is and the object description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization>(options, out JsonTypeInfo<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization>
                {
                    // With ObjectCreator null there is no empty-construct-then-set path. Reading
                    // first gathers all six values into args, then builds the instance with an
                    // object initializer. Indices are Kid=0, PublicKey=1, Channel=2,
                    // ConfigEpoch=3, NotBefore=4 and ExpiresAt=5. These must match
                    // SignerAuthorizationCtorParamInit, or the casts throw InvalidCastException.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization() { Kid = (string)args[0], PublicKey = (global::ValvoNix.Connect.Contracts.Trust.PublicJwk)args[1], Channel = (global::ValvoNix.Connect.Contracts.Config.ConfigChannel)args[2], ConfigEpoch = (int)args[3], NotBefore = (System.DateTimeOffset)args[4], ExpiresAt = (System.DateTimeOffset)args[5] },
                    PropertyMetadataInitializer = _ => SignerAuthorizationPropInit(options),
                    ConstructorParameterMetadataInitializer = SignerAuthorizationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization).GetConstructor(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SignerAuthorizationSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::ValvoNix.Connect.Contracts.Trust.SignerAuthorization>(options, objectInfo);
                // Null leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Runs on both branches, including the custom-converter one, so every returned info
            // records this context as the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
