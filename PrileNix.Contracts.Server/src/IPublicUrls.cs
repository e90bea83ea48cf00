namespace PrileNix.Contracts.Server;

/// <summary>Построение публичных ссылок из настроек.</summary>
public interface IPublicUrls
{
    /// <summary>Абсолютная ссылка; уже абсолютный адрес возвращается как есть.</summary>
    string Absolute(string path);

    /// <summary>Ссылка оболочки без скобок закладки: <c>#закладка</c> опознала бы платформа закладок.</summary>
    string App(string path);
}
