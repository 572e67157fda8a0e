namespace LorveRo.Licensing;

/// <summary>Chế độ dùng app.</summary>
public enum LicenseMode { Licensed, Trial, Emergency, Expired, ClockBack }
