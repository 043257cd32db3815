// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): shared parameter files and the built-in parameter groups.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class DefinitionFile
    {
        /// <summary>
        /// Data types missing from this table, such as CURRENCY or MATERIAL, are read as text.
        /// Revit gives each of them its own spec.
        /// </summary>
        private static readonly Dictionary<string, ForgeTypeId> Specs = new Dictionary<string, ForgeTypeId>
        {
            ["LENGTH"] = SpecTypeId.Length, ["AREA"] = SpecTypeId.Area, ["VOLUME"] = SpecTypeId.Volume, ["ANGLE"] = SpecTypeId.Angle,
            ["NUMBER"] = SpecTypeId.Number, ["INTEGER"] = SpecTypeId.Int, ["YESNO"] = SpecTypeId.Boolean,
        };

        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        // Reads the tab-separated GROUP (id, name) and PARAM (guid, name, datatype, category, group id) rows.
        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile();
            var byId = new Dictionary<string, DefinitionGroup>();
            foreach (var f in File.ReadAllLines(path).Select(line => line.Split('\t')))
            {
                if (f[0] == "GROUP" && f.Length >= 3) file.Groups.Items.Add(byId[f[1]] = new DefinitionGroup(f[2]));
                else if (f[0] == "PARAM" && f.Length >= 6 && byId.TryGetValue(f[5], out var group))
                    group.Definitions.Items.Add(new ExternalDefinition(f[2], Guid.Parse(f[1]), Specs.TryGetValue(f[3], out var spec) ? spec : SpecTypeId.String));
            }
            return file;
        }
    }

    public class DefinitionGroups
    {
        internal readonly List<DefinitionGroup> Items = new List<DefinitionGroup>();
        public DefinitionGroup get_Item(string name) => Items.FirstOrDefault(g => g.Name == name);
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions
    {
        internal readonly List<Definition> Items = new List<Definition>();
        public Definition get_Item(string name) => Items.FirstOrDefault(d => d.Name == name);
    }

    public static class ParameterUtils
    {
        // The groups GroupTypeId names.
        public static IList<ForgeTypeId> GetAllBuiltInGroups() =>
            typeof(GroupTypeId).GetProperties().Select(p => (ForgeTypeId)p.GetValue(null)).ToList();
    }
}
