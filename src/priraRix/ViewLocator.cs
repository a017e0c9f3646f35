/*
 * Builds a view for any ViewModelBase instance by renaming its type and creating that type, or
 * returns a text block naming the type it couldn't find.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PriraRix.Client.DesktopApp.ViewModels;

namespace PriraRix.Client.DesktopApp;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
            return null;

        // Every "ViewModel" is replaced, so "X.ViewModels.MainViewModel" becomes
        // "X.Views.MainView".
        var name = data.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        var type = Type.GetType(name);

        if (type != null)
            return (Control)Activator.CreateInstance(type)!;

        return new TextBlock { Text = "View not found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
