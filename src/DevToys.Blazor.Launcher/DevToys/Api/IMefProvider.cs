/*
 * The two service contracts the small tools import: IMefProvider hands out a service by its type,
 * and IClipboard puts text on the system clipboard. The program supplies both.
 */
namespace DevToys.Api;

public interface IMefProvider
{
    T Import<T>();
}

public interface IClipboard
{
    Task SetClipboardTextAsync(string text);
}
