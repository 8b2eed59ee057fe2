// Stand-in for Grasshopper's GH_Component (the CAD host is not rebuilt here). It keeps the
// component's names, registers its parameters, solves it on the items a host put on its inputs
// and keeps the runtime messages; nothing is shown on a canvas.
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list }

    public enum GH_RuntimeMessageLevel { Remark, Warning, Error }

    public enum GH_Exposure { primary, secondary }

    public abstract class GH_Component
    {
        private readonly Dictionary<GH_RuntimeMessageLevel, List<string>> _messages = new Dictionary<GH_RuntimeMessageLevel, List<string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        public virtual bool IsPreviewCapable => true;
        protected virtual Bitmap Icon => null;
        /// <summary>The icon as the host shows it on the ribbon.</summary>
        public Bitmap Icon_24x24 => Icon;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }

        /// <summary>
        /// Clears the outputs and messages, then solves on the items now on the inputs; an
        /// exception from SolveInstance becomes an Error message.
        /// </summary>
        public void ComputeData()
        {
            _messages.Clear();
            foreach (var p in Params.Output) p.VolatileData.Clear();
            try
            {
                // SolveInstance runs exactly once per ComputeData here, with no iteration over the
                // input data. Grasshopper calls it once per iteration when an item-access input
                // holds several items, so this stub only ever solves on the first item.
                SolveInstance(new GH_DataAccess(Params));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.TryGetValue(level, out var list)) _messages[level] = list = new List<string>();
            list.Add(text);
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            return _messages.TryGetValue(level, out var list) ? list : new List<string>();
        }

        /// <summary>No viewport is open here, so there is nothing to redraw.</summary>
        public void ExpirePreview(bool redraw) { }

        public class GH_InputParamManager
        {
            private readonly List<IGH_Param> _params;

            internal GH_InputParamManager(List<IGH_Param> list) { _params = list; }

            public IGH_Param this[int index] => _params[index];

            private int Add(string name, object defaultValue)
            {
                _params.Add(new GH_Param(name, defaultValue));
                return _params.Count - 1;
            }

            /// <summary>
            /// The access mode, nickname and description are ignored; a parameter keeps only its
            /// name and default. Grasshopper stores all of them, and there the access mode decides
            /// how items are iterated.
            /// </summary>
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d defaultValue) => Add(name, defaultValue);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double defaultValue) => Add(name, defaultValue);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string defaultValue) => Add(name, defaultValue);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int defaultValue) => Add(name, defaultValue);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane defaultValue) => Add(name, defaultValue);
        }

        public class GH_OutputParamManager
        {
            private readonly List<IGH_Param> _params;

            internal GH_OutputParamManager(List<IGH_Param> list) { _params = list; }

            private int Add(string name)
            {
                _params.Add(new GH_Param(name, null));
                return _params.Count - 1;
            }

            /// <summary>
            /// Output parameters keep only their name as well, and have no default.
            /// </summary>
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name);
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }
}
