namespace Belvafen.Agent.Core.Pictures
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Belvafen.Agent.Core.Pictures.PictureSync.SavedState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Belvafen.Agent.Core.Pictures.PictureSync.SavedPicture))]
    internal sealed partial class PictureJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
