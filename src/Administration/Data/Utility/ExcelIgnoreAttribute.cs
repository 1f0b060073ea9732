/*
 * Empty marker attribute that can be placed only on properties.
 */
using System;

namespace Administration.Data.Utility
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcelIgnoreAttribute : Attribute
    {
    }
}
