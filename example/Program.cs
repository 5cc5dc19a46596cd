using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Companion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tekla.Structures.Model;
using Tekla.Structures.Plugins;

namespace CEPlugin.Example
{
    /// <summary>
    /// Plays the part of the host, which loads the plug-in and calls Run, and of the companion
    /// application, which feeds it; neither runs on these machines. Usage:
    /// CEPlugin.Example.exe [payload.json] [--window]
    /// </summary>
    static class Program
    {
        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new IdentifierConverter() } });

        [STAThread]
        static void Main(string[] args)
        {
            string payload_file = args.FirstOrDefault(arg => arg != "--window");

            Model model = new Model();
            model.GetInfo().ModelPath = Directory.GetCurrentDirectory();
            Component component = new Component();
            component.Insert();

            // The host opens the window that the plug-in names when a user opens the component.
            if (args.Contains("--window"))
            {
                var user_interface = (PluginUserInterfaceAttribute)Attribute.GetCustomAttribute(typeof(CEPlugin), typeof(PluginUserInterfaceAttribute));
                Application.Run((Form)Activator.CreateInstance(typeof(CEPlugin).Assembly.GetType(user_interface.Description)));
                return;
            }

            using (CompanionApplication companion = new CompanionApplication())
            {
                if (payload_file != null)
                    companion.Send(File.ReadAllText(payload_file));

                CEPlugin plugin = new CEPlugin(new StructuresData()) { Identifier = component.Identifier };
                Console.WriteLine($"Run: {plugin.Run(plugin.DefineInput())}");
                string signal = companion.WaitSignal(0, out int component_id);
                Console.WriteLine($"Событие: {signal ?? "нет"}, ID компонента: {component_id}");
            }
            string changed = null;
            component.GetDynamicStringProperty("CHANGED", ref changed);
            Console.WriteLine($"CHANGED: {changed ?? "нет"}");

            foreach (ModelObject model_object in model.GetAllObjects())
                Console.WriteLine($"{model_object.GetType().Name} {model_object.Identifier.ID} {describe(model_object)}");
        }

        static string describe(ModelObject model_object)
        {
            JObject values = new JObject();
            foreach (var property in model_object.GetType().GetProperties())
            {
                object value = property.GetValue(model_object);
                values[property.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
            }
            return values.ToString(Formatting.None);
        }

        /// <summary>
        /// A model object that another one refers to is written as its ID rather than again in full.
        /// </summary>
        class IdentifierConverter : JsonConverter
        {
            public override bool CanConvert(Type type) => typeof(ModelObject).IsAssignableFrom(type);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((ModelObject)value).Identifier.ID);

            public override object ReadJson(JsonReader reader, Type type, object existing_value, JsonSerializer serializer) => throw new NotSupportedException();
        }
    }
}
