namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// netstandard2.0 and net48 lack this attribute; the compiler needs only its name to run the
    /// marked method as the module's initializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
