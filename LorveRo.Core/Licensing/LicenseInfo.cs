namespace LorveRo.Licensing;

/// <summary>Nội dung một key hợp lệ: tên khách, số key, ngày cấp.</summary>
public sealed record LicenseInfo(string Customer, int Id, DateOnly Issued);
