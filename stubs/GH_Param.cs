// Stand-in for Grasshopper's parameters and data access (the CAD host is not rebuilt here): a
// parameter holds the items on it as a plain list, and a get falls back to its default value.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Grasshopper.Kernel
{
    public interface IGH_Param
    {
        string Name { get; }
        bool Optional { get; set; }
        /// <summary>The items on this parameter: put there by the host on an input, by the solve on an output.</summary>
        List<object> VolatileData { get; }
        int VolatileDataCount { get; }
    }

    internal class GH_Param : IGH_Param
    {
        public GH_Param(string name, object defaultValue)
        {
            Name = name;
            Default = defaultValue;
        }

        public string Name { get; }
        public object Default { get; }
        public bool Optional { get; set; }
        public List<object> VolatileData { get; } = new List<object>();
        public int VolatileDataCount => VolatileData.Count;
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_ComponentParamServer _params;

        public GH_DataAccess(GH_ComponentParamServer server) { _params = server; }

        private List<object> Items(int index)
        {
            var p = (GH_Param)_params.Input[index];
            if (p.VolatileData.Count > 0) return p.VolatileData;
            return p.Default != null ? new List<object> { p.Default } : new List<object>();
        }

        private static bool TryConvert<T>(object item, out T value)
        {
            if (item is T t) { value = t; return true; }
            value = default(T);
            // Only int and double convert into each other here, and Convert.ChangeType rounds a
            // double to the nearest int, halves to even. Grasshopper's own casting accepts many
            // more pairs, such as text to number.
            if (!(item is int || item is double) || !(typeof(T) == typeof(int) || typeof(T) == typeof(double))) return false;
            value = (T)Convert.ChangeType(item, typeof(T));
            return true;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var items = Items(index);
            if (items.Count == 0 || !TryConvert(items[0], out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var items = Items(index);
            foreach (var item in items)
            {
                if (!TryConvert(item, out T value)) return false;
                list.Add(value);
            }
            return items.Count > 0;
        }

        public bool SetData(int index, object data)
        {
            _params.Output[index].VolatileData.Add(data);
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            foreach (var item in data) _params.Output[index].VolatileData.Add(item);
            return true;
        }
    }
}
