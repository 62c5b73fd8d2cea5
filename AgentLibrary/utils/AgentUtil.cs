using System.IO;
using System.Reflection;
using AgentLibrary.ApplicationData;
using Newtonsoft.Json.Linq;

namespace AgentLibrary.utils
{
    /// <summary>
    /// The conf file is a JSON object whose keys are AgentDetails' field names. A key that is
    /// missing keeps the field's current value.
    /// </summary>
    public static class AgentUtil
    {
        private static FieldInfo[] Fields => typeof(AgentDetails).GetFields(BindingFlags.Public | BindingFlags.Static);

        public static void LoadAgentConf()
        {
            JObject conf = JObject.Parse(File.ReadAllText(AppData.AgentConfFilePath));
            foreach (FieldInfo field in Fields)
            {
                if (conf[field.Name] != null)
                {
                    field.SetValue(null, conf[field.Name].ToObject(field.FieldType));
                }
            }
        }

        public static void SaveAgentConf()
        {
            JObject conf = new JObject();
            foreach (FieldInfo field in Fields)
            {
                conf[field.Name] = field.GetValue(null) == null ? null : JToken.FromObject(field.GetValue(null));
            }
            File.WriteAllText(AppData.AgentConfFilePath, conf.ToString());
        }
    }
}
