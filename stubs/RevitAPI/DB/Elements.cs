// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): categories and other plain element kinds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public class Category
    {
        private readonly Document _document;
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _styles = new Dictionary<GraphicsStyleType, GraphicsStyle>();

        // A sub-category of parent (line styles, object styles).
        public Category(Category parent, string name) : this(parent._document, new ElementId(-3000000L - parent.SubCategories.Size), name)
        {
            Parent = parent;
            parent.SubCategories.Add(this);
        }

        internal Category(Document document, ElementId id, string name)
        {
            _document = document;
            Id = id;
            Name = name;
            SubCategories = new CategoryNameMap();
        }

        public ElementId Id { get; }
        public string Name { get; }
        public Category Parent { get; }
        public CategoryNameMap SubCategories { get; }
        public bool AllowsBoundParameters { get; set; } = true;

        /// <summary>
        /// This stub creates the category on first request and names it from the enum, while Revit
        /// gives the host's own category names, which follow the language of the user interface.
        /// </summary>
        public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.Get(categoryId);

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            if (!_styles.TryGetValue(graphicsStyleType, out var style))
                _styles[graphicsStyleType] = style = _document.AddElement(new GraphicsStyle { Name = Name, GraphicsStyleCategory = this, GraphicsStyleType = graphicsStyleType });
            return style;
        }

        // "OST_TitleBlocks" -> "Title Blocks".
        internal static string LabelOf(BuiltInCategory category) =>
            Regex.Replace(category.ToString().Replace("OST_", ""), "(?<=[a-z])(?=[A-Z])", " ");
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        internal void Add(Category category) => _items.Add(category);
        public bool Contains(string name) => _items.Any(c => c.Name == name);
        public Category get_Item(string name) => _items.FirstOrDefault(c => c.Name == name);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; internal set; }
        public GraphicsStyleType GraphicsStyleType { get; internal set; }
    }

    public class Material : Element { }

    public class RevitLinkInstance : Element { }

    public class GroupType : ElementType { }

    public class Group : Element
    {
        public GroupType GroupType => Document?.GetElement(GetTypeId()) as GroupType;

        public ICollection<ElementId> UngroupMembers()
        {
            var members = Document.Elements.Where(e => e.GroupId == Id).ToList();
            foreach (var m in members) m.GroupId = ElementId.InvalidElementId;
            Document.Delete(Id);
            return members.Select(m => m.Id).ToList();
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            Path = path;
            UseRelativePath = useRelativePath;
            SourceType = sourceType;
        }
        public string Path { get; set; }
        public bool UseRelativePath { get; set; }
        public ImageTypeSource SourceType { get; set; }
    }

    public class ImageType : ElementType
    {
        private byte[] _data;

        public string Path { get; private set; }

        // Reads the image file into memory, as the host keeps a copy of imported images.
        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            var data = System.IO.File.ReadAllBytes(options.Path);
            var imageType = document.AddElement(new ImageType { _data = data, Path = options.Path });
            imageType.Name = System.IO.Path.GetFileName(options.Path);
            return imageType;
        }

        public bool CanReload() => System.IO.File.Exists(Path);

        public System.Drawing.Bitmap GetImage() => new System.Drawing.Bitmap(new System.IO.MemoryStream(_data));
    }
}
