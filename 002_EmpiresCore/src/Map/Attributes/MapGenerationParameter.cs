/*
 * Marks the properties that Generator.GetProperties returns as map generation parameters.
 */
using System;

namespace Empires.Core.Map.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MapGenerationParameter : Attribute
    {

    }
}
