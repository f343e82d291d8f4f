// Stand-in for the CoReports form engine (CoReportsU, CoReportsCoreU), a renderer that can't be had
// here: a plain COM stand-in with only the members the program calls. It renders nothing; each
// PrintOut keeps the values written to the form as one page, and EndOption writes the title and
// the pages as UTF-8 text to the output path.
// CrDrawClass and the form that OpenForm returns are runtime-callable wrappers, as the program's
// Marshal.ReleaseComObject calls need; under Mono this is done as ../../README.md describes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CoReportsCoreU;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace CoReportsCoreU
{
    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-0000000000C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CrPrinter
    {
        int PrintScale { get; set; }
        void SetFormSize([MarshalAs(UnmanagedType.Interface)] CoReportsU.CrForm form);
    }
}

namespace CoReportsU
{
    public enum corQRDataType
    {
        corQRDataTypeNum = 1,
    }

    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000001"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CrDraw
    {
        void Initialize();
        int Flags { get; set; }
        int StartOption(int type, [MarshalAs(UnmanagedType.BStr)] string path);
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThroughMarshaler))]
        CrForm OpenForm([MarshalAs(UnmanagedType.BStr)] string path);
        CrPrinter Printer { get; }
        void set_OptionValue(int index, [MarshalAs(UnmanagedType.Struct)] object value);
        int EndOption();
        void AbortOption();
    }

    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000002"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CrForm
    {
        CrLayers CrLayers { get; }
        CrObjects CrObjects { get; }
        int PrintOut();
        void Close();
    }

    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000003"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CrLayers
    {
        CrLayer this[[MarshalAs(UnmanagedType.BStr)] string name] { get; }
    }

    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000004"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CrLayer
    {
        bool VisibleAtPrint { get; set; }
        void ClearAllFields();
    }

    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000005"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CrObjects
    {
        CrObject this[[MarshalAs(UnmanagedType.BStr)] string name] { get; }
    }

    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000006"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CrObject
    {
        string Text { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
        bool Visible { get; set; }
        CrQR CrQR { get; }
        CrListCell get_CrListCell(int col, int row);
    }

    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000007"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CrQR
    {
        corQRDataType DataType { get; set; }
        string Data { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000008"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CrListCell
    {
        string Text { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
    }

    /// <summary>
    /// The COM class the program creates. Its calls go through CrDraw to a Draw.
    /// </summary>
    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000101"), ClassInterface(ClassInterfaceType.None)]
    public class CrDrawClass : CrDraw
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void Initialize();
        public virtual extern int Flags
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set;
        }
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern int StartOption(int type, [MarshalAs(UnmanagedType.BStr)] string path);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(PassThroughMarshaler))]
        public virtual extern CrForm OpenForm([MarshalAs(UnmanagedType.BStr)] string path);
        public virtual extern CrPrinter Printer
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get;
        }
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void set_OptionValue(int index, [MarshalAs(UnmanagedType.Struct)] object value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern int EndOption();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void AbortOption();
    }

    /// <summary>
    /// The COM class that wraps an open form for the caller.
    /// </summary>
    [ComImport, Guid("6C0D2A10-3B57-4E8A-9A31-000000000102")]
    internal class CrFormClass
    {
    }

    /// <summary>
    /// Hands an object through a COM call unchanged, so that the caller receives the wrapper that
    /// the implementation made.
    /// </summary>
    internal sealed class PassThroughMarshaler : ICustomMarshaler
    {
        public static ICustomMarshaler GetInstance(string cookie) { return new PassThroughMarshaler(); }
        public IntPtr MarshalManagedToNative(object obj) { return obj == null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(obj)); }
        public object MarshalNativeToManaged(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return null;
            GCHandle handle = GCHandle.FromIntPtr(ptr);
            object obj = handle.Target;
            handle.Free();
            return obj;
        }
        public void CleanUpNativeData(IntPtr ptr) { }
        public void CleanUpManagedData(object obj) { }
        public int GetNativeDataSize() { return -1; }
    }

    internal static class Registration
    {
        /// <summary>
        /// Lets `new CrDrawClass()` make a wrapper around a Draw: Mono keeps the creation callbacks
        /// of ExtensibleClassFactory in its private table "hashtable".
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            var table = (Hashtable)typeof(ExtensibleClassFactory).GetField("hashtable",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            table[typeof(CrDrawClass)] = new ObjectCreationDelegate(aggregator =>
                Marshal.GetComInterfaceForObject(new Draw(), typeof(CrDraw)));
        }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class Draw : CrDraw
    {
        private readonly Printer printer = new Printer();
        private readonly Dictionary<int, object> options = new Dictionary<int, object>();
        private readonly List<string> pages = new List<string>();
        private string outputPath;

        public int Flags { get; set; }
        public CrPrinter Printer { get { return printer; } }
        public void Initialize() { }
        public void set_OptionValue(int index, object value) { options[index] = value; }

        public int StartOption(int type, string path)
        {
            outputPath = path;
            pages.Clear();
            return 0;
        }

        public CrForm OpenForm(string path)
        {
            // Only the file's existence is checked and its content is never read, so, unlike
            // CoReports, which builds the form from that file, any layer or object name asked of
            // this form is made on first use.
            if (!File.Exists(path))
                throw new FileNotFoundException("Form file not found: " + path, path);
            IntPtr unknown = Marshal.GetComInterfaceForObject(new Form(pages), typeof(CrForm));
            try
            {
                return (CrForm)Marshal.GetTypedObjectForIUnknown(unknown, typeof(CrFormClass));
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        public int EndOption()
        {
            object title;
            options.TryGetValue(0, out title);
            var text = new StringBuilder();
            text.AppendLine(Convert.ToString(title));
            foreach (string page in pages)
                text.Append(page);
            File.WriteAllText(outputPath, text.ToString(), new UTF8Encoding(false));
            pages.Clear();
            return 0;
        }

        public void AbortOption()
        {
            pages.Clear();
            outputPath = null;
        }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class Printer : CrPrinter
    {
        public int PrintScale { get; set; }
        public void SetFormSize(CrForm form) { }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class Form : CrForm, CrLayers, CrObjects
    {
        private readonly List<string> pages;
        private readonly Dictionary<string, Layer> layers = new Dictionary<string, Layer>();
        private readonly List<FieldObject> objects = new List<FieldObject>();
        internal Layer CurrentLayer;

        internal Form(List<string> pages) { this.pages = pages; }

        public CrLayers CrLayers { get { return this; } }
        public CrObjects CrObjects { get { return this; } }

        CrLayer CrLayers.this[string name]
        {
            get
            {
                Layer layer;
                if (!layers.TryGetValue(name, out layer))
                    layers[name] = layer = new Layer(this);
                return layer;
            }
        }

        CrObject CrObjects.this[string name]
        {
            get
            {
                FieldObject obj = objects.FirstOrDefault(o => o.Name == name);
                if (obj == null)
                    objects.Add(obj = new FieldObject(name, CurrentLayer));
                return obj;
            }
        }

        internal void Clear(Layer layer)
        {
            foreach (FieldObject obj in objects.Where(o => o.Layer == layer))
                obj.Clear();
            CurrentLayer = layer;
        }

        /// <summary>
        /// Adds one page holding every object that has a value, in the order first written.
        /// </summary>
        public int PrintOut()
        {
            var page = new StringBuilder();
            page.AppendLine(string.Format("=== page {0} ===", pages.Count + 1));
            foreach (FieldObject obj in objects)
                obj.Print(page);
            pages.Add(page.ToString());
            return 0;
        }

        public void Close() { }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class Layer : CrLayer
    {
        private readonly Form form;
        internal Layer(Form form) { this.form = form; }
        public bool VisibleAtPrint { get; set; }
        public void ClearAllFields() { form.Clear(this); }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class FieldObject : CrObject, CrQR
    {
        internal readonly string Name;
        internal readonly Layer Layer;
        private readonly SortedDictionary<int, Cell> cells = new SortedDictionary<int, Cell>();

        internal FieldObject(string name, Layer layer)
        {
            Name = name;
            Layer = layer;
            Visible = true;
        }

        public string Text { get; set; }
        public bool Visible { get; set; }
        public CrQR CrQR { get { return this; } }
        public corQRDataType DataType { get; set; }
        public string Data { get; set; }

        public CrListCell get_CrListCell(int col, int row)
        {
            Cell cell;
            if (!cells.TryGetValue(row, out cell))
                cells[row] = cell = new Cell();
            return cell;
        }

        internal void Clear()
        {
            Text = null;
            Data = null;
            cells.Clear();
        }

        internal void Print(StringBuilder page)
        {
            string hidden = Visible ? string.Empty : " (hidden)";
            if (!string.IsNullOrEmpty(Text))
                page.AppendLine(Name + ": " + Escape(Text) + hidden);
            else if (!Visible)
                page.AppendLine(Name + hidden);
            if (!string.IsNullOrEmpty(Data))
                page.AppendLine(Name + " QR(" + DataType + "): " + Escape(Data));
            foreach (KeyValuePair<int, Cell> cell in cells.Where(c => !string.IsNullOrEmpty(c.Value.Text)))
                page.AppendLine(string.Format("{0}[{1}]: {2}", Name, cell.Key, Escape(cell.Value.Text)));
        }

        private static string Escape(string text)
        {
            return text.Replace("\r\n", "\n").Replace("\n", "\\n");
        }
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class Cell : CrListCell
    {
        public string Text { get; set; }
    }
}
