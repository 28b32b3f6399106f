// Part of a plain stand-in for the Revit API (host program, not rebuilt), used to build and test the add-in without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>Only the members the add-in reads. ROOM_PHASE has the value the add-in casts from -1012113.</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ROOM_NAME = 1,
        ROOM_PHASE_ID = 2,
        VIEW_PHASE = 3,
        PHASE_CREATED = 4,
        WALL_ATTR_ROOM_BOUNDING = 5,
        WALL_KEY_REF_PARAM = 6,
        WALL_USER_HEIGHT_PARAM = 7,
        ROOM_PHASE = -1012113
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    /// <summary>Spec id with value equality.</summary>
    public class ForgeTypeId
    {
        readonly string typeId;

        internal ForgeTypeId(string typeId) { this.typeId = typeId ?? ""; }

        public override bool Equals(object obj) => obj is ForgeTypeId o && o.typeId == typeId;
        public override int GetHashCode() => typeId.GetHashCode();
        public override string ToString() => typeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Area { get; } = new ForgeTypeId("spec:area");
    }

    public class Definition
    {
        readonly ForgeTypeId dataType;

        internal Definition(string name, bool isArea)
        {
            Name = name;
            dataType = isArea ? SpecTypeId.Area : new ForgeTypeId("");
        }

        public string Name { get; }

        /// <summary>SpecTypeId.Area for area parameters, an empty id otherwise.</summary>
        public ForgeTypeId GetDataType() => dataType;
    }

    /// <summary>Every parameter here has one; BuiltInParameter is INVALID for project and shared parameters.</summary>
    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter bip, bool isArea) : base(name, isArea)
        {
            BuiltInParameter = bip;
        }

        public BuiltInParameter BuiltInParameter { get; }
    }

    /// <summary>
    /// A stored value: string → String, int or bool → Integer, double → Double, ElementId → ElementId.
    /// A StorageType value makes an empty parameter of that type; null makes one of type None.
    /// </summary>
    public class Parameter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly object value;
        readonly Guid? guid;

        internal Parameter(InternalDefinition definition, object value, Guid? guid = null)
        {
            Definition = definition;
            this.guid = guid;
            switch (value)
            {
                case null: StorageType = StorageType.None; break;
                case StorageType st: StorageType = st; break;
                case string s: StorageType = StorageType.String; this.value = s; break;
                case int i: StorageType = StorageType.Integer; this.value = i; break;
                case bool b: StorageType = StorageType.Integer; this.value = b ? 1 : 0; break;
                case double d: StorageType = StorageType.Double; this.value = d; break;
                case ElementId id: StorageType = StorageType.ElementId; this.value = id; break;
                default: throw new ArgumentException("Unsupported parameter value type: " + value.GetType().Name);
            }
        }

        internal BuiltInParameter BuiltIn => ((InternalDefinition)Definition).BuiltInParameter;

        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool HasValue => value != null;
        public bool IsShared => guid.HasValue;

        public Guid GUID => guid ?? throw new InvalidOperationException("The parameter is not shared.");

        public string AsString() => StorageType == StorageType.String ? (string)value : null;
        public int AsInteger() => StorageType == StorageType.Integer && value != null ? (int)value : 0;
        public double AsDouble() => StorageType == StorageType.Double && value != null ? (double)value : 0;

        public ElementId AsElementId() =>
            StorageType == StorageType.ElementId && value != null ? (ElementId)value : ElementId.InvalidElementId;

        /// <summary>The stored value as invariant text; null when there is no value.</summary>
        public string AsValueString()
        {
            switch (value)
            {
                case null: return null;
                case int i: return i.ToString(Inv);
                case double d: return d.ToString(Inv);
                case ElementId id: return id.Value.ToString(Inv);
                default: return value.ToString();
            }
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        readonly List<Parameter> items;

        internal ParameterSet(IEnumerable<Parameter> parameters) { items = new List<Parameter>(parameters); }

        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
