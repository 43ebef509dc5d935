namespace FenraTo.Core;

public static class SafePaths
{
    public static string Root(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    public static string Inside(string root, string relative, bool managed = false)
    {
        if (managed) ValidateRelative(relative);
        var top = Root(root);
        var full = Path.GetFullPath(Path.Combine(top, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The separator is appended so that "/a/bc" does not pass as lying inside "/a/b".
        if (Path.TrimEndingDirectorySeparator(full) != top && !full.StartsWith(Path.EndsInDirectorySeparator(top) ? top : top + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new IOException("Caminho fora da pasta permitida: " + relative);
        return full;
    }
    public static void ValidateRelative(string path)
    {
        var parts = path.Split('/');
        // A leading '/' gives an empty first segment; ".fenrato" holds installed.json and the
        // journal, so no signed file may land there.
        if (path.Length == 0 || path.Contains(':') || path.Contains('\\') || parts.Any(p => p is "" or "." or "..") || parts[0].Equals(".fenrato", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Caminho inválido no manifesto: " + path);
    }
    public static void NoLinks(string path)
    {
        // Every existing folder above is checked too, since a link there would redirect the write.
        for (var p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); p is not null; p = Path.GetDirectoryName(p))
        {
            var info = new FileInfo(p);
            if (info.LinkTarget is not null || (info.Exists || Directory.Exists(p)) && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Link simbólico não permitido: " + p);
        }
    }
    public static void DeleteTree(string root, string relative)
    {
        var path = Inside(root, relative);
        NoLinks(path);
        Directory.Delete(path, true);
    }
    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        using (var s = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            s.Write(System.Text.Encoding.UTF8.GetBytes(text));
            // Flushed to disk before the move, so a crash leaves the old file or the whole new one.
            s.Flush(true);
        }
        File.Move(temp, path, true);
    }
}
