namespace LantaDor.Annotations
{
    using System;

    /// <summary>
    /// Marks a parameter whose value the generated write method transforms rather than writes as
    /// is; see the comment inside the class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RazorWriteMethodParameterAttribute : Attribute
    {
        // This attribute is applied to razor write method parameter (e.g. to WriteSomething(object value)
        // method in generated view class). It indicates that passing parameter to the method will result
        // in advanced transformations in the method body in generated code. The net result will be not just
        // write the parameter value to output, so resharper must be careful when try to predict behavior of
        // expressions with content helpers result.
    }
}
