// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): type ids, units and labels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareFeet { get; } = new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicFeet { get; } = new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians { get; } = new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");
        public static ForgeTypeId String { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        public static ForgeTypeId Int { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        public static ForgeTypeId Boolean { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Dimensions { get; } = new ForgeTypeId("autodesk.parameter.group:dimensions-1.0.0");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
    }

    public static class UnitUtils
    {
        // How many of a unit make one internal unit (feet, square feet, cubic feet, radians).
        private static readonly Dictionary<string, double> PerInternal = new Dictionary<string, double>
        {
            ["feet"] = 1, ["inches"] = 12, ["millimeters"] = 304.8, ["centimeters"] = 30.48, ["meters"] = 0.3048,
            ["squareFeet"] = 1, ["squareInches"] = 144, ["squareMillimeters"] = 304.8 * 304.8, ["squareCentimeters"] = 30.48 * 30.48, ["squareMeters"] = 0.3048 * 0.3048,
            ["cubicFeet"] = 1, ["cubicInches"] = 1728, ["cubicMillimeters"] = Math.Pow(304.8, 3), ["cubicCentimeters"] = Math.Pow(30.48, 3), ["cubicMeters"] = Math.Pow(0.3048, 3),
            ["liters"] = Math.Pow(0.3048, 3) * 1000, ["radians"] = 1, ["degrees"] = 180 / Math.PI, ["general"] = 1, ["fixed"] = 1, ["percentage"] = 1,
        };

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);

        internal static bool IsUnit(ForgeTypeId typeId) => typeId?.TypeId.StartsWith("autodesk.unit.unit:") == true;

        private static double Factor(ForgeTypeId unitTypeId)
        {
            string name = TypeIds.ShortName(unitTypeId);
            // Only units in this table convert; any other unit id throws ArgumentException here,
            // while Revit converts every unit it defines.
            if (!IsUnit(unitTypeId) || !PerInternal.TryGetValue(name, out var f))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Unknown unit: " + unitTypeId?.TypeId);
            return f;
        }
    }

    public static class LabelUtils
    {
        /// <summary>
        /// The label is built from the id's text and no id is rejected, so an empty id gives an
        /// empty string; Revit throws ArgumentException for an id that is not a spec (or, in the
        /// method below, not a group), and takes its labels from its own localized names.
        /// </summary>
        public static string GetLabelForSpec(ForgeTypeId specTypeId) => TypeIds.Label(specTypeId);
        public static string GetLabelForGroup(ForgeTypeId groupTypeId) => TypeIds.Label(groupTypeId);
    }

    internal static class TypeIds
    {
        // "autodesk.spec.aec:length-2.0.0" -> "length"; "autodesk.spec:spec.string-2.0.0" -> "string".
        internal static string ShortName(ForgeTypeId id)
        {
            string s = id?.TypeId ?? "";
            s = s.Substring(s.IndexOf(':') + 1);
            int dash = s.LastIndexOf('-');
            if (dash > 0) s = s.Substring(0, dash);
            return s.Split('.').Last();
        }

        // "squareMeters" -> "Square Meters"; "bool" -> "Yes/No".
        internal static string Label(ForgeTypeId id)
        {
            string name = ShortName(id);
            if (name == "bool") return "Yes/No";
            if (name == "int64") return "Integer";
            if (name.Length == 0) return "";
            name = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
    }

    public class FormatOptions
    {
        public FormatOptions() { }
        public FormatOptions(ForgeTypeId unitTypeId) { UseDefault = false; UnitTypeId = unitTypeId; }
        public bool UseDefault { get; set; } = true;
        internal ForgeTypeId UnitTypeId { get; set; }
        public ForgeTypeId GetUnitTypeId() => UnitTypeId ?? new ForgeTypeId();
    }
}
