/*
 * Helper methods here let a test chain a solve with reads of its outputs, messages and draw calls.
 * Every read goes through the stub classes, so it sees what the last ComputeData left on the
 * outputs and in the messages.
 */
using Grasshopper.Kernel;
using Rhino.Display;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Diatom.Tests
{
    /// <summary>Does the host's part: puts items on the inputs, solves, reads outputs and draws.</summary>
    internal static class Host
    {
        public static T Solve<T>(T component, params object[] inputs) where T : GH_Component
        {
            // Only the first inputs.Length inputs are reset; later inputs keep the items left by
            // an earlier Solve.
            for (int i = 0; i < inputs.Length; i++)
            {
                var data = component.Params.Input[i].VolatileData;
                data.Clear();
                // A string is excluded because it is itself enumerable. A list spreads into one
                // item each, and null leaves the input empty so its default applies.
                if (inputs[i] is IEnumerable list && !(inputs[i] is string)) data.AddRange(list.Cast<object>());
                else if (inputs[i] != null) data.Add(inputs[i]);
            }
            component.ComputeData();
            return component;
        }

        public static List<T> Out<T>(this GH_Component component, int index) => component.Params.Output[index].VolatileData.Cast<T>().ToList();

        public static IList<string> Errors(this GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Error);

        public static IList<string> Warnings(this GH_Component component) => component.RuntimeMessages(GH_RuntimeMessageLevel.Warning);

        public static List<DrawCall> Draw(this GH_Component component)
        {
            // Meshes are drawn before wires, so mesh calls come first in the returned list.
            var display = new DisplayPipeline(new Size(800, 600));
            component.DrawViewportMeshes(new GH_PreviewArgs(display));
            component.DrawViewportWires(new GH_PreviewArgs(display));
            return display.Calls;
        }
    }
}
