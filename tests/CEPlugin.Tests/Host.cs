using System.Collections.Generic;
using System.IO;
using System.Linq;
using Companion;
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

            public T Single<T>(System.Func<T, bool> where = null) where T : ModelObject => Created.OfType<T>().Single(where ?? (o => true));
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

        public static string Dynamic(ModelObject model_object, string name)
        {
            string value = null;
            model_object.GetDynamicStringProperty(name, ref value);
            return value;
        }
    }
}
