using RSATMigrationFusion.Objects;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RSATMigrationFusion.Generators
{
    /// <summary>
    /// Writes each migrated test case as an indented camelCase JSON file into the given folder.
    /// </summary>
    internal static class RecorderJsonFileGenerator
    {
        internal static void GenerateJsonFile(string tempFolder, List<RecorderJson> migratedFlows)
        {
            // Null or empty input writes nothing.
            if (migratedFlows == null || !migratedFlows.Any())
                return;

            JsonSerializerOptions writeOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };


            foreach (RecorderJson json in migratedFlows)
            {
                string jsonString = JsonSerializer.Serialize(json.TestCaseJson, writeOptions);

                // The file name falls back to the id when the name is null. Characters a file name
                // can't hold, path separators among them, become '_', so the file stays in the
                // folder. Two cases with the same name overwrite each other's file.
                var flowName = json.TestCaseName != null ? json.TestCaseName + ".json" : json.TestCaseId + ".json";
                flowName = string.Join("_", flowName.Split(Path.GetInvalidFileNameChars().Append('\\').ToArray()));

                File.WriteAllText(Path.Join(tempFolder, flowName), jsonString);
            }
        }
    }
}
