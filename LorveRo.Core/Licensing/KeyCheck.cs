namespace LorveRo.Licensing;

/// <summary>Kết quả kiểm key.</summary>
public enum KeyCheck { Ok, Empty, Malformed, BadSignature, WrongMachine, WrongProduct, NewerFormat }
