// Stand-in for the support framework's service-manager utilities
// (IXVEVO.SupportFramework.ServiceManager.Utilities): calls into an assembly by name.
using System;
using System.Reflection;

namespace IXVEVO.SupportFramework.ServiceManager.Utilities
{
    public static class DynamicInvoke
    {
        /// <summary>
        /// Loads the named assembly and calls the named method (isMethod) or reads the named
        /// property, on the instance or statically. Throws when the assembly or member isn't there.
        /// </summary>
        public static object Invoke(string assemblyName, string typeName, string memberName, object[] args, object instance, bool isMethod, bool isStatic)
        {
            Type type = Assembly.Load(assemblyName).GetType(typeName, true);
            BindingFlags flags = BindingFlags.Public | (isStatic || instance == null ? BindingFlags.Static : BindingFlags.Instance);
            object target = (flags & BindingFlags.Static) != 0 ? null : instance;
            if (isMethod)
            {
                MethodInfo method = type.GetMethod(memberName, flags);
                if (method == null)
                {
                    throw new MissingMethodException(typeName, memberName);
                }
                return method.Invoke(target, args);
            }
            PropertyInfo property = type.GetProperty(memberName, flags);
            if (property == null)
            {
                throw new MissingMemberException(typeName, memberName);
            }
            return property.GetValue(target, null);
        }
    }
}
