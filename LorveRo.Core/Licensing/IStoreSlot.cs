namespace LorveRo.Licensing;

/// <summary>Slot lưu giá trị bí mật.</summary>
public interface IStoreSlot
{
  /// <summary>
  /// The whole value moves as a single string in each direction.
  /// </summary>
  string Read();
  void Write(string value);
}
