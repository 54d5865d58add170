/*
 * Stand-in for Microsoft.AspNetCore.Components.WebView.Wpf, which the registry here does not
 * serve. It holds only the members App.cs uses, so the window builds off Windows; it renders
 * nothing. On Windows the build references the real package instead of this file.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

public class BlazorWebView : Control
{
    public string? HostPage { get; set; }
    public IServiceProvider? Services { get; set; }
    public List<RootComponent> RootComponents { get; } = [];
}

public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
}

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
}
