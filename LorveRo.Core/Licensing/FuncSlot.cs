namespace LorveRo.Licensing;

/// <summary>Slot đọc/ghi qua hai hàm của bên gọi (ví dụ bảng kv trong kho nhạc); null đọc ra rỗng.</summary>
public sealed class FuncSlot : IStoreSlot
{
    private readonly Func<string?> _read;
    private readonly Action<string> _write;
    public FuncSlot(Func<string?> read, Action<string> write) { _read = read; _write = write; }

    public string Read() => _read() ?? "";
    public void Write(string value) => _write(value);
}
