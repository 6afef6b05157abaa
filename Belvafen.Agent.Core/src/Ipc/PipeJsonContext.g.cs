#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8604 // Possible null reference argument.
#pragma warning disable CS8619 // Nullability of reference types in value doesn't match target type.
#pragma warning disable SA1118 // Parameter should not span multiple lines

namespace Belvafen.Agent.Core.Ipc
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using System.Collections.Generic;

    internal sealed partial class PipeJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ChatReplyPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).Supported,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Supported",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("Supported", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).Backend,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Backend",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("Backend", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamConversation>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).Conversations,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Conversations",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("Conversations", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamConversation>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamConversation>?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamMember>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).People,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "People",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("People", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamMember>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamMember>?>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Belvafen.Agent.Core.Chat.ChatThread?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).Thread,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Thread",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("Thread", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Belvafen.Agent.Core.Chat.ChatThread), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Belvafen.Agent.Core.Chat.ChatThread?>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).SyncedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SyncedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("SyncedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).Version,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<long>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).Gone,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Gone",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("Gone", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<long>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<long>?>(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Work.LeaveAsk>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).Leave,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Leave",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("Leave", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Work.LeaveAsk>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Work.LeaveAsk>?>(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.ChatNotice>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Belvafen.Agent.Core.Chat.ChatReply),
                Converter = null,
                Getter = static obj => ((global::Belvafen.Agent.Core.Chat.ChatReply)obj).Notices,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Notices",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatReply).GetProperty("Notices", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.ChatNotice>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.ChatNotice>?>(options, info9);

            return properties;
        }

        private void ChatReplySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Belvafen.Agent.Core.Chat.ChatReply? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_supported, value.Supported);
            writer.WriteString(PropName_backend, value.Backend);
            writer.WritePropertyName(PropName_conversations);
            IReadOnlyListTeamConversationSerializeHandler(writer, value.Conversations);
            writer.WritePropertyName(PropName_people);
            IReadOnlyListTeamMemberSerializeHandler(writer, value.People);
            writer.WritePropertyName(PropName_thread);
            ChatThreadSerializeHandler(writer, value.Thread);
            writer.WritePropertyName(PropName_syncedAt);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SyncedAt, NullableDateTimeOffset);
            writer.WriteNumber(PropName_version, value.Version);
            writer.WritePropertyName(PropName_gone);
            IReadOnlyListInt64SerializeHandler(writer, value.Gone);
            writer.WritePropertyName(PropName_leave);
            IReadOnlyListLeaveAskSerializeHandler(writer, value.Leave);
            writer.WritePropertyName(PropName_notices);
            IReadOnlyListChatNoticeSerializeHandler(writer, value.Notices);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ChatReplyCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Supported",
                ParameterType = typeof(bool),
                Position = 0,
                HasDefaultValue = true,
                DefaultValue = default(bool),
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Backend",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = "unknown",
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Conversations",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamConversation>),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "People",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamMember>),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Thread",
                ParameterType = typeof(global::Belvafen.Agent.Core.Chat.ChatThread),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "SyncedAt",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Version",
                ParameterType = typeof(int),
                Position = 6,
                HasDefaultValue = true,
                DefaultValue = default(int),
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Gone",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<long>),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Leave",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Work.LeaveAsk>),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Notices",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.ChatNotice>),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <inheritdoc/>
        public JsonTypeInfo<global::Belvafen.Agent.Core.Chat.ChatThread> ChatThread => _ChatThread ??= (JsonTypeInfo<global::Belvafen.Agent.Core.Chat.ChatThread>)Options.GetTypeInfo(typeof(global::Belvafen.Agent.Core.Chat.ChatThread));

        private JsonTypeInfo<global::Belvafen.Agent.Core.Chat.ChatThread> Create_ChatThread(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Belvafen.Agent.Core.Chat.ChatThread>(options, out JsonTypeInfo<global::Belvafen.Agent.Core.Chat.ChatThread> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belvafen.Agent.Core.Chat.ChatThread> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Belvafen.Agent.Core.Chat.ChatThread>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Belvafen.Agent.Core.Chat.ChatThread((string)args[0], (global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamMessage>)args[1], (bool)args[2], (global::System.DateTimeOffset?)args[3]),
                    PropertyMetadataInitializer = _ => ChatThreadPropInit(options),
                    ConstructorParameterMetadataInitializer = ChatThreadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Belvafen.Agent.Core.Chat.ChatThread).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{ typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<global::Belvafen.Agent.Core.Chat.TeamMessage>), typeof(bool), typeof(global::System.DateTimeOffset?) }, modifiers: null),
                    SerializeHandler = ChatThreadSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Belvafen.Agent.Core.Chat.ChatThread>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
