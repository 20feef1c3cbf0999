// Stand-in for the Newtonsoft.Json.Schema package (AGPL or paid, so not used here): only the
// members the project calls, handing the validation on to NJsonSchema.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Newtonsoft.Json.Schema
{
    public class JSchema
    {
        internal NJsonSchema.JsonSchema Schema;

        /// <summary>
        /// The project's schemas use single quotes and trailing commas, so they are read with
        /// Newtonsoft's lenient parser first and handed to NJsonSchema as plain JSON.
        /// </summary>
        public static JSchema Parse(string json)
        {
            string plain = JToken.Parse(json).ToString();
            return new JSchema { Schema = NJsonSchema.JsonSchema.FromJsonAsync(plain).GetAwaiter().GetResult() };
        }
    }

    public static class SchemaExtensions
    {
        public static bool IsValid(this JToken source, JSchema schema, out IList<string> errorMessages)
        {
            errorMessages = schema.Schema.Validate(source).Select(error => error.ToString()).ToList();
            return errorMessages.Count == 0;
        }
    }
}
