using System.Windows;

namespace Launcher;

/// <summary>Точка входа: открывает главное окно.</summary>
public partial class App : Application;
