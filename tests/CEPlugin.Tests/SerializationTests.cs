/*
 * Serializes one input definition of each input type with the SerializeAsString extension and
 * parses the JSON back to check its shape. The result is an InputDefinitions array whose entries
 * carry the numeric input type plus a field named after what the definition holds: Point, Points,
 * Polygon, Identifier or Identifiers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Xunit;
using InputDefinition = Tekla.Structures.Plugins.PluginBase.InputDefinition;

namespace CEPlugin.Tests
{
    public class SerializationTests
    {
        [Fact]
        public void Input_definitions_of_every_type_give_json_that_parses_back()
        {
            var definitions = new List<InputDefinition>
            {
                new InputDefinition(new Point(1, 2, 3), InputDefinition.InputTypeEnum.INPUT_1_POINT),
                new InputDefinition(new ArrayList { new Point(1, 0, 0), new Point(4, 0, 0) }, InputDefinition.InputTypeEnum.INPUT_2_POINTS),
                new InputDefinition(new ArrayList { new Point(), new Point(1, 1, 0), new Point(0, 1, 0) }, InputDefinition.InputTypeEnum.INPUT_POLYGON),
                new InputDefinition(new Identifier(7), InputDefinition.InputTypeEnum.INPUT_1_OBJECT),
                new InputDefinition(new ArrayList { new Identifier(8), new Identifier(9) }, InputDefinition.InputTypeEnum.INPUT_N_OBJECTS)
            };

            var parsed = (JArray)JObject.Parse(definitions.SerializeAsString())["InputDefinitions"];

            // Type is the integer value of InputTypeEnum, and the entries keep the list's order.
            Assert.Equal(definitions.Select(definition => (int)definition.GetInputType()), parsed.Select(definition => (int)definition["Type"]));
            Assert.Equal(3, (double)parsed[0]["Point"]["Z"]);
            Assert.Equal(new[] { 1.0, 4.0 }, parsed[1]["Points"].Select(point => (double)point["X"]));
            // A polygon input is not written as points; its field holds this fixed marker string
            // instead.
            Assert.Equal("INPUT_POLIGON_NOT_SERIALIZED!!!", (string)parsed[2]["Polygon"]);
            Assert.Equal(7, (int)parsed[3]["Identifier"]);
            Assert.Equal(new[] { 8, 9 }, parsed[4]["Identifiers"].Select(id => (int)id));
        }
    }
}
