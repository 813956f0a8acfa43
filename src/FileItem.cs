/*
 * Data holder for one file entry: every text property starts empty except the category and icon
 * path, which start with fallback values.
 */
namespace AlveRa
{
    public class FileItem
    {
        public string Nombre { get; set; } = string.Empty;
        public string Fecha { get; set; } = string.Empty;
        public string Tamano { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public string Categoria { get; set; } = "Otros Videos";
        public string IconPath { get; set; } = "/Assets/video.png";
    }
}
