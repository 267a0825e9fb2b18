/*
 * Turns a named game resource into the relative path of its PNG artwork by picking a folder from
 * the resource's type argument and appending its name, so a Relief named Hills gives
 * Assets\Art\Tiles\Relief\Hills.png.
 */
namespace Empires.Gui.DirectX.Renders {
  using Empires.Core;
  using System;
  using System.Diagnostics.Contracts;

  public static class NamedResourceExtensions {
    [Pure]
    public static string ResourcePath<T>(this T value) where T : NamedResource<T> {
      // The type argument is compared for exact equality against these six types, and any other T
      // reaches the exception.
      Type type = typeof(T);
      if(type == typeof(Landscape)) {
        return @"Assets\Art\Tiles\Landscape\" + value.Name + ".png";
      } else if(type == typeof(Relief)) {
        return @"Assets\Art\Tiles\Relief\" + value.Name + ".png";
      } else if(type == typeof(Flora)) {
        return @"Assets\Art\Tiles\Flora\" + value.Name + ".png";
      } else if(type == typeof(UnitType)) {
        return @"Assets\Art\Units\" + value.Name + ".png";
      } else if(type == typeof(Resource)) {
        return @"Assets\Art\Resources\" + value.Name + ".png";
      } else if(type == typeof(Improvement)) {
        return @"Assets\Art\Improvements\" + value.Name + ".png";
      } else {
        throw new Exception("Unknown type: " + type);
      }
    }
  }
}
