/*
 * Marks a class or method; it holds no data, so only its presence counts.
 */
using System;

namespace Briretro.BLL.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class DisableLicenseCheckAttribute : Attribute
    {
    }
}
