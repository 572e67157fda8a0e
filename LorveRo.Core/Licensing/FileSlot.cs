namespace LorveRo.Licensing;

/// <summary>
/// Slot là một tệp văn bản. Chưa có tệp hoặc không đọc được: chuỗi rỗng; không ghi được: bỏ qua.
/// </summary>
public sealed class FileSlot : IStoreSlot
{
    private readonly string _path;
    public FileSlot(string path) { _path = path; }

    public string Read()
    {
        try { return File.Exists(_path) ? File.ReadAllText(_path) : ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    public void Write(string value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
