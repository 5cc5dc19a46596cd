/*
 * Checks that the type named in CEPlugin's PluginUserInterface attribute exists in the plugin
 * assembly and derives from PluginFormBase.
 */
using System;
using Tekla.Structures.Dialog;
using Tekla.Structures.Plugins;
using Xunit;

namespace CEPlugin.Tests
{
    public class WindowTests
    {
        [Fact]
        public void The_window_that_the_plugin_names_is_a_plugin_form()
        {
            var user_interface = (PluginUserInterfaceAttribute)Attribute.GetCustomAttribute(typeof(CEPlugin), typeof(PluginUserInterfaceAttribute));

            // GetType returns null for an unknown name and IsAssignableFrom(null) is false, so a
            // misspelt Description fails the test.
            Type window = typeof(CEPlugin).Assembly.GetType(user_interface.Description);

            Assert.True(typeof(PluginFormBase).IsAssignableFrom(window));
        }
    }
}
