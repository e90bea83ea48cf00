namespace PrileNix.Contracts.Forms;

/// <summary>
/// Üç katmanlı görünüm (MyViewDto):
/// • <see cref="Factory"/> — fabrika (paket) görünümü;
/// • <see cref="Inherited"/> — türetilmiş, salt-okunur katman;
/// • <see cref="Mine"/> — kullanıcının kendi katmanı; diğerlerinin üstüne biner.
/// </summary>
public sealed record MyViewDto(FormViewDto Factory, FormViewDto Inherited, FormViewDto Mine);
