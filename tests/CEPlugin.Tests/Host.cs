using System.Collections.Generic;
using System.IO;
using System.Linq;
using Companion;
using Newtonsoft.Json.Linq;
using Tekla.Structures.Model;
using Tekla.Structures.Plugins;
using Xunit;

// The plug-in and the companion meet through buffers and events of fixed names.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CEPlugin.Tests
{
    /// <summary>
    /// Plays the host's part: one model folder for the whole run, since the plug-in's log is bound
    /// to the folder of its first Run, and a component of its own for each Run.
    /// </summary>
    static class Host
    {
        public static readonly Model Model = new Model();
        public static readonly string LogPath;

        static Host()
        {
            string folder = Path.Combine(Path.GetTempPath(), "CEPlugin.Tests." + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Model.GetInfo().ModelPath = folder;
            LogPath = Path.Combine(folder, "CEPlugin.log");
        }

        public class Outcome
        {
            public bool Result;
            public string Signal;
            public int SignalledId;
            public Component Component;
            // What the Run left in the model, in the order of insertion.
            public List<ModelObject> Created;

            public T Single<T>() where T : ModelObject => Created.OfType<T>().Single();
        }

        public static Outcome Run(string payload, List<PluginBase.InputDefinition> input = null, bool with_companion = true)
        {
            var component = new Component();
            component.Insert();
            var plugin = new CEPlugin(new StructuresData()) { Identifier = component.Identifier };
            int last_id = component.Identifier.ID;
            var outcome = new Outcome { Component = component };
            if (!with_companion)
                outcome.Result = plugin.Run(input ?? plugin.DefineInput());
            else
                using (var companion = new CompanionApplication())
                {
                    if (payload != null)
                        companion.Send(payload);
                    outcome.Result = plugin.Run(input ?? plugin.DefineInput());
                    outcome.Signal = companion.WaitSignal(0, out outcome.SignalledId);
                }
            outcome.Created = Model.GetAllObjects().Where(o => o.Identifier.ID > last_id).ToList();
            return outcome;
        }

        public static object P(double x, double y, double z) => new { X = x, Y = y, Z = z };

        // A payload in global axes displaced by (10, 20, 30); rest adds or replaces top-level fields.
        public static string Payload(object items, object rest = null)
        {
            var payload = JObject.FromObject(new
            {
                ComponentCoordinateSystem = new { Origin = P(0, 0, 0), AxisX = P(1, 0, 0), AxisY = P(0, 1, 0) },
                CoordinateSystemDisplacement = P(10, 20, 30),
                Items = items,
                DynamicProperties = new object[0],
                AssemblyParts = new object[0]
            });
            return With(payload, rest).ToString();
        }

        public static JObject With(object item, object more)
        {
            var result = JObject.FromObject(item);
            if (more != null)
                result.Merge(JObject.FromObject(more), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return result;
        }

        // A beam from (0, 0, 0) to (1000, 0, 0) with only the fields that have no default.
        public static JObject Beam(int id, object more = null) => With(new
        {
            Type = "BEAM", ID = id, Profile = new { ProfileString = "HEA200" }, Material = new { }, Position = new { },
            PartNumber = new { }, AssemblyNumber = new { }, DeformingData = new { },
            StartPoint = P(0, 0, 0), EndPoint = P(1000, 0, 0), StartPointOffset = new { }, EndPointOffset = new { }
        }, more);

        public static string Dynamic(ModelObject model_object, string name)
        {
            string value = null;
            model_object.GetDynamicStringProperty(name, ref value);
            return value;
        }
    }
}
