// Stand-in for the NaughtyAttributes package (no registry serves it): the Button attribute, which in
// Unity's inspector draws a button that calls the method. Here it only marks the method.
using System;

namespace NaughtyAttributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ButtonAttribute : Attribute { }
}
