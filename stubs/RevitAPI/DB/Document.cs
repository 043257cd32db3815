// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): a document holding its elements in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly Dictionary<long, Element> _byId = new Dictionary<long, Element>();
        private static int _documentCount;
        private readonly int _documentId = ++_documentCount;
        private long _nextId = 1000;
        private FamilyManager _familyManager;
        internal readonly List<Action> UndoLog = new List<Action>();
        internal Transaction OpenTransaction;
        internal int OpenGroups;

        /// <summary>
        /// Revit's Document has no public constructor; the host creates and opens documents.
        /// </summary>
        public Document(Application application = null, string title = "Project1", bool isFamilyDocument = false)
        {
            Application = application ?? new Application();
            Title = title;
            IsFamilyDocument = isFamilyDocument;
            Settings = new Settings(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            Application.Documents.Add(this);
        }

        public Application Application { get; }
        public string Title { get; set; }
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsModified { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsReadOnlyFile { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsValidObject { get; private set; } = true;
        public View ActiveView { get; set; }
        public Settings Settings { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        // The family this family document was opened from by EditFamily.
        internal Family SourceFamily { get; set; }

        public FamilyManager FamilyManager => IsFamilyDocument ? _familyManager ??= new FamilyManager(this) : null;

        internal IEnumerable<Element> Elements => _elements;
        internal bool Contains(Element element) => element.Id != null && _byId.TryGetValue(element.Id.Value, out var e) && ReferenceEquals(e, element);

        // Adds an element to the document and gives it the next free id.
        public T AddElement<T>(T element) where T : Element
        {
            // This stub adds and deletes elements even with no transaction open, unlike Revit,
            // which throws ModificationOutsideTransactionException for changes made outside a
            // transaction.
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements.Add(element);
            _byId[element.Id.Value] = element;
            if (element is ParameterElement pe) pe.Bind();
            IsModified = true;
            Undoable(() => Remove(element));
            return element;
        }

        public Element GetElement(ElementId id) => id != null && _byId.TryGetValue(id.Value, out var e) ? e : null;

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var element = GetElement(elementId);
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            var deleted = new List<ElementId>();
            DeleteWithDependents(element, deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            foreach (var id in elementIds.ToList())
            {
                var element = GetElement(id);
                if (element != null) DeleteWithDependents(element, deleted);
            }
            return deleted;
        }

        /// <summary>
        /// Empty in this stub, while Revit updates the model's geometry and parameters here.
        /// </summary>
        public void Regenerate() { }

        public FailureMessageKey PostFailure(FailureMessage failure)
        {
            if (OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failures can only be posted inside a transaction.");
            OpenTransaction.Failures.Add(failure);
            return new FailureMessageKey();
        }

        public Document EditFamily(Family loadedFamily)
        {
            // This stub does not check for an open transaction, unlike Revit, which refuses to
            // edit a family while the document is modifiable.
            if (loadedFamily == null || !loadedFamily.IsEditable || loadedFamily.IsInPlace)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family cannot be edited.");
            // The same family document comes back each time, reopened if it was closed.
            var familyDocument = loadedFamily.FamilyDocument ??= new Document(Application, loadedFamily.Name, true) { SourceFamily = loadedFamily };
            familyDocument.Reopen();
            return familyDocument;
        }

        // Loads this family document into targetDocument; a family already there is updated when the options allow.
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a family document can be loaded.");
            var family = SourceFamily;
            if (family != null && family.Document == targetDocument)
            {
                // The stub ignores OnFamilyFound's return value and its overwrite choice, and
                // keeps the loaded family unchanged; Revit uses them to decide whether to load and
                // overwrite.
                familyLoadOptions?.OnFamilyFound(true, out _);
                return family;
            }
            string name = Title.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) ? Title.Substring(0, Title.Length - 4) : Title;
            family = targetDocument.AddElement(new Family { Name = name });
            family.FamilyDocument = this;
            SourceFamily = family;
            return family;
        }

        public void Save() { IsModified = false; }

        public void SaveAs(string filepath, SaveAsOptions options = null)
        {
            if (System.IO.File.Exists(filepath) && options?.OverwriteExistingFile != true)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file already exists.");
            // Writes only the title text, where Revit writes the model itself.
            System.IO.File.WriteAllText(filepath, Title);
            PathName = filepath;
            Title = System.IO.Path.GetFileName(filepath);
            Application.Saved[filepath] = this;
            IsModified = false;
        }

        /// <summary>
        /// This stub ignores saveModified and saves nothing, unlike Revit, which saves a modified
        /// document when saveModified is true and refuses to close the active document.
        /// </summary>
        public bool Close(bool saveModified = true)
        {
            Application.Documents.Remove(this);
            IsValidObject = false;
            Application.RaiseDocumentClosed(_documentId);
            return true;
        }

        public void Dispose() { }

        internal void Reopen()
        {
            if (IsValidObject) return;
            IsValidObject = true;
            Application.Documents.Add(this);
        }

        internal void Undoable(Action undo)
        {
            if (OpenTransaction != null) UndoLog.Add(undo);
        }

        internal void UndoTo(int mark)
        {
            for (int i = UndoLog.Count - 1; i >= mark; i--) UndoLog[i]();
            UndoLog.RemoveRange(mark, UndoLog.Count - mark);
        }

        private void Remove(Element element)
        {
            _elements.Remove(element);
            _byId.Remove(element.Id.Value);
        }

        private void DeleteWithDependents(Element element, List<ElementId> deleted)
        {
            if (!Contains(element)) return;
            Remove(element);
            deleted.Add(element.Id);
            IsModified = true;
            Undoable(() => { _elements.Add(element); _byId[element.Id.Value] = element; });
            // Elements owned by a deleted view (viewports, title blocks) or of a deleted type go with it.
            foreach (var dependent in _elements.Where(e => e.OwnerViewId == element.Id || e.GetTypeId() == element.Id
                         || (e is Viewport vp && vp.ViewId == element.Id)).ToList())
                DeleteWithDependents(dependent, deleted);
        }
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly Document _document;
        private readonly Dictionary<long, Category> _items = new Dictionary<long, Category>();
        internal Categories(Document document) { _document = document; }

        /// <summary>
        /// Size and enumeration cover only categories requested so far, while Revit's Categories
        /// holds all of the document's categories.
        /// </summary>
        public int Size => _items.Count;

        public Category get_Item(BuiltInCategory category) => Get(category);

        internal Category Get(BuiltInCategory category)
        {
            if (!_items.TryGetValue((long)category, out var c))
                _items[(long)category] = c = new Category(_document, new ElementId(category), Category.LabelOf(category));
            return c;
        }

        public IEnumerator<Category> GetEnumerator() => _items.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class DocumentValidation
    {
        /// <summary>
        /// Checks only that the element exists, unlike Revit, which also returns false for elements
        /// that cannot be deleted.
        /// </summary>
        public static bool CanDeleteElement(Document document, ElementId elementId) =>
            document.GetElement(elementId) != null;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;
        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            var members = elementIds.Select(_document.GetElement).Where(e => e != null).ToList();
            if (members.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to group.");
            int n = _document.Elements.OfType<GroupType>().Count() + 1;
            var type = _document.AddElement(new GroupType { Name = "Group " + n });
            var group = _document.AddElement(new Group());
            group.Name = type.Name;
            group.ChangeTypeId(type.Id);
            foreach (var m in members) m.GroupId = group.Id;
            return group;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView)
        {
            // This stub does not check whether the symbol is active, unlike Revit, which throws
            // for an inactive symbol.
            var instance = _document.AddElement(new FamilyInstance { Category = symbol.Category });
            instance.Location = location;
            instance.Symbol = symbol;
            instance.OwnerViewId = specView?.Id ?? ElementId.InvalidElementId;
            instance.Name = symbol.Name;
            return instance;
        }
    }
}
