/*
 * Immutable value record holding a title, a detail text and a readiness flag.
 */
using Heirloom.Ocr.Windows;
namespace Heirloom.App.ViewModels;
public sealed record EngineStatus(string Title, string Detail, bool Ready);
