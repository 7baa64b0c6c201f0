using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Ui
{
    /// <summary>
    /// Marks a UI request type; Access tells whether its requests need a signed-in user.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class UiRequestAttribute(UiRequestAccess access = UiRequestAccess.Authenticated) : Attribute
    {
        public UiRequestAccess Access { get; } = access;
    }

    public enum UiRequestAccess
    {
        Authenticated,
        Anonymous
    }

    public static class UiRequestJsonOptions
    {
        public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver() };

        /// <summary>
        /// One line a document, as NDJSON needs.
        /// </summary>
        public static JsonSerializerOptions DefaultNotIndented { get; } = new(JsonSerializerDefaults.Web);
    }
}

namespace Oblatix.ManicTime.Shared.Mediator
{
    /// <summary>
    /// The UI request types of the given assemblies, by type name.
    /// </summary>
    public class RequestTypeCache(params Assembly[] assemblies)
    {
        private readonly Dictionary<string, Type> _types = assemblies.SelectMany(a => a.GetTypes())
            .Where(t => t.GetCustomAttribute<UiRequestAttribute>(inherit: false) is not null)
            .ToDictionary(t => t.Name);

        public Type? GetType(string requestName) => _types.GetValueOrDefault(requestName);
    }
}
