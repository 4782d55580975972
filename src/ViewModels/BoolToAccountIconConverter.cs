using Avalonia.Data.Converters;
using Material.Icons;

namespace JallaRel.ViewModels;

/// <summary>Signed in shows a filled account icon, signed out an outlined one.</summary>
public static class BoolToAccountIconConverter
{
    public static readonly IValueConverter Instance = new FuncValueConverter<bool, MaterialIconKind>(
        signedIn => signedIn ? MaterialIconKind.AccountCircle : MaterialIconKind.AccountCircleOutline);
}
