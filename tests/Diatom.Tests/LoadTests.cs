/*
 * Checks the plug-in as the host would load it. Every public component type must build with no
 * arguments, carry the Diatom category, one of three subcategories and a 24 by 24 icon, and have a
 * distinct guid. It also reaches the embedded-assembly loader by reflection to check that it is
 * attached, that it resolves a Rhino3dm request to the loaded assembly, and that it caches names
 * it cannot find.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Diatom.Tests
{
    public class LoadTests
    {
        [Fact]
        public void HostFindsEveryComponentWithItsRibbonPlaceAndIcon()
        {
            // Activator.CreateInstance needs a public parameterless constructor and throws for any
            // component type without one.
            var components = typeof(FDM).Assembly.GetTypes()
                .Where(t => t.IsPublic && typeof(GH_Component).IsAssignableFrom(t))
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();

            Assert.Equal(10, components.Count);
            Assert.Equal(10, components.Select(c => c.ComponentGuid).Distinct().Count());
            Assert.All(components, c =>
            {
                Assert.Equal("Diatom", c.Category);
                Assert.Contains(c.SubCategory, new[] { "FDM", "FEM", "Display" });
                Assert.Equal(24, c.Icon_24x24.Width);
                Assert.Equal(24, c.Icon_24x24.Height);
            });
            Assert.Equal(GH_Exposure.secondary, components.OfType<LegendOverlay>().Single().Exposure);
        }

        [Fact]
        public void AssemblyLoaderIsAttachedAndResolvesLoadedOrNothing()
        {
            // Constructing a component uses the plug-in's module, so its module initializer has
            // run before the loader's fields are read.
            new MemberNodes();
            var loader = typeof(MemberNodes).Assembly.GetType("Costura.AssemblyLoader");
            var flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            Assert.Equal(1, loader.GetField("isAttached", flags).GetValue(null));

            var resolve = loader.GetMethod("ResolveAssembly", flags);
            var rhino = typeof(Rhino.Geometry.Point3d).Assembly;
            // A Rhino3dm request at another version must return the Rhino assembly that is already
            // loaded.
            Assert.Same(rhino, resolve.Invoke(null, new object[] { null, new ResolveEventArgs("Rhino3dm, Version=1.2.3.4") }));

            var nullCache = (Dictionary<string, bool>)loader.GetField("nullCache", flags).GetValue(null);
            const string missing = "Nowhere.Assembly, Version=1.0.0.0";
            Assert.Null(resolve.Invoke(null, new object[] { null, new ResolveEventArgs(missing) }));
            // A name that cannot be found is cached, and a repeated request still gives null.
            Assert.True(nullCache.ContainsKey(missing));
            Assert.Null(resolve.Invoke(null, new object[] { null, new ResolveEventArgs(missing) }));
        }
    }
}
