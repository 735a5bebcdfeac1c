using Avalonia.Media.Imaging;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lormenex.ViewModels
{
    public sealed partial class DocVm : ObservableObject
    {
        public string Path { get; }
        public string Name { get; }
        public string ClassName { get; }
        public Bitmap? Icon { get; }
        public TextDocument Document { get; } = new();

        /// <summary>La source telle qu'elle existe dans le studio connecté. Sert de
        /// référence pour savoir si l'éditeur a des modifs non appliquées.</summary>
        public string Remote { get; set; } = "";

        [ObservableProperty] private bool _isDirty;

        /// <summary>Vrai pendant qu'on écrit SOI-MÊME dans <see cref="Document"/> avec le
        /// contenu reçu du serveur : ces changements indirects ne doivent pas se compter
        /// comme des modifications non appliquées.</summary>
        public bool Applying { get; set; }

        public DocVm(string path, string name, string className, Bitmap? icon, string source)
        {
            Path = path; Name = name; ClassName = className; Icon = icon;
            Remote = source;
            // The text is set before the handler below is attached, so the initial load never
            // marks the document dirty.
            Document.Text = source;
            // This compares the whole text with Remote, so edits that are undone back to the
            // server text clear the flag again.
            Document.TextChanged += (_, _) => { if (!Applying) IsDirty = Document.Text != Remote; };
        }

        public void ApplyRemote(string source)
        {
            // This is raised before the text is replaced so the handler skips recomputing. The
            // flag is then forced false.
            Applying = true;
            try { Remote = source; Document.Text = source; IsDirty = false; }
            finally { Applying = false; }
        }
    }
}
