/*
 * Wraps a System.Text.Json node behind a private constructor. Instances come only from NewObject,
 * which gives an empty object, or from Parse. Encode serializes the node back to compact JSON
 * text.
 */
namespace Weltano.Pki
{
    using System.Text.Json.Nodes;

    /// <summary>
    /// A JSON value, over System.Text.Json.
    /// </summary>
    public class Json
    {
        JsonNode node;

        Json(JsonNode node)
        {
            this.node = node;
        }

        public static Json NewObject()
        {
            return new Json(new JsonObject());
        }

        public static Json Parse(string text)
        {
            return new Json(JsonNode.Parse(text));
        }

        public string Encode()
        {
            return node.ToJsonString();
        }
    }
}
