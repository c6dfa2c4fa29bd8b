namespace Nl.Lanmero.Cid.Client.Sdk.Core
{
    using Newtonsoft.Json;

    /// <summary>
    /// Extensions on object.
    /// </summary>
    internal static class ObjectExtension
    {
        /// <summary>
        /// Converts the specified object to JSON.
        /// </summary>
        /// <typeparam name="T">Type of object.</typeparam>
        /// <param name="toSerialize">The object to serialize.</param>
        /// <returns>A JSON string.</returns>
        public static string ToJson<T>(this T toSerialize) { return JsonConvert.SerializeObject(toSerialize); }
    }
}
