// Stand-in for the host's plug-in, operation and dialog API (Tekla Structures is not on these
// machines and is not rebuilt): what the plug-in derives from and calls, and no more.
using System;
using System.Collections.Generic;

namespace Tekla.Structures.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public string Name { get; }

        public PluginAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginUserInterfaceAttribute : Attribute
    {
        // The full name of the window class that the host opens for the component.
        public string Description { get; }

        public PluginUserInterfaceAttribute(string description) { Description = description; }
    }

    public abstract class PluginBase
    {
        // The component that the plug-in runs as; the host sets it before Run.
        public Identifier Identifier { get; set; } = new Identifier();

        public abstract List<InputDefinition> DefineInput();

        public abstract bool Run(List<InputDefinition> Input);

        public class InputDefinition
        {
            public enum InputTypeEnum { INPUT_1_POINT, INPUT_2_POINTS, INPUT_POLYGON, INPUT_1_OBJECT, INPUT_N_OBJECTS }

            readonly object input;
            readonly InputTypeEnum input_type;

            public InputDefinition(object input, InputTypeEnum input_type)
            {
                this.input = input;
                this.input_type = input_type;
            }

            public object GetInput() => input;

            public InputTypeEnum GetInputType() => input_type;
        }
    }
}

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        // The host shows the prompt in its status bar; here it goes to standard output.
        public static void DisplayPrompt(string message) => Console.WriteLine(message);
    }
}

namespace Tekla.Structures.Dialog
{
    public class PluginFormBase : System.Windows.Forms.Form
    {
        // The host applies the window to the selected components and runs the plug-in again; a
        // line on standard output stands for that here.
        public void Modify() => Console.WriteLine("Компонент изменён: хост запускает плагин заново.");
    }
}
