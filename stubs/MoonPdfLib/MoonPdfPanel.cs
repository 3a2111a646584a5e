/*
 * Stand-in for MoonPdfLib's MoonPdfPanel (a PDF viewer control that is not served as a package).
 * It is a plain stand-in, not a PDF renderer: it holds the members CourseWindow calls, keeps the
 * open file, zoom and view type, and shows the open file's name.
 */
using System.IO;
using System.Windows.Controls;

namespace MoonPdfLib
{
    public enum ViewType { SinglePage, Facing }

    public class MoonPdfPanel : UserControl
    {
        private const double ZoomStep = 1.25;
        private readonly TextBlock page = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };

        public MoonPdfPanel()
        {
            Content = page;
        }

        public string CurrentFile { get; private set; }

        public double CurrentZoom { get; private set; } = 1;

        public ViewType ViewType { get; set; }

        public void OpenFile(string pdfFilename, string password)
        {
            if (!File.Exists(pdfFilename)) throw new FileNotFoundException("PDF not found", pdfFilename);
            CurrentFile = pdfFilename;
            page.Text = Path.GetFileName(pdfFilename);
        }

        public void ZoomIn() { CurrentZoom *= ZoomStep; }

        public void ZoomOut() { CurrentZoom /= ZoomStep; }

        public void ZoomToWidth() { CurrentZoom = 1; }

        public void ZoomToHeight() { CurrentZoom = 1; }
    }
}
