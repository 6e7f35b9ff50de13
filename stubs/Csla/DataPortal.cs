// Stand-in for the CSLA data portal (not served by NuGet): runs the DataPortal_* methods of the
// business classes in this process, as the library's calls expect.
using System;
using System.Reflection;

namespace Csla
{
    public static class DataPortal
    {
        public static T Create<T>()
        {
            T obj = (T)Activator.CreateInstance(typeof(T), true);
            Invoke(obj, "DataPortal_Create", null);
            return obj;
        }

        public static T Fetch<T>(object criteria)
        {
            T obj = (T)Activator.CreateInstance(typeof(T), true);
            Invoke(obj, "DataPortal_Fetch", criteria);
            (obj as IFetchedObject)?.MarkFetched();
            return obj;
        }

        /// <summary>Makes the class that declares the criteria's class and calls its DataPortal_Delete.</summary>
        public static void Delete(object criteria)
        {
            object obj = Activator.CreateInstance(criteria.GetType().DeclaringType, true);
            Invoke(obj, "DataPortal_Delete", criteria);
        }

        public static T Execute<T>(T command) where T : CommandBase
        {
            Invoke(command, "DataPortal_Execute", null);
            return command;
        }

        private static void Invoke(object target, string methodName, object criteria)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(flags))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    bool fits = criteria == null
                        ? parameters.Length == 0
                        : parameters.Length == 1 && parameters[0].ParameterType.IsInstanceOfType(criteria);
                    if (method.Name == methodName && fits)
                    {
                        // Exceptions reach the caller as thrown, not wrapped.
                        method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, criteria == null ? null : new[] { criteria }, null);
                        return;
                    }
                }
            }
            throw new NotSupportedException(string.Format("{0} não implementa {1}.", target.GetType().Name, methodName));
        }
    }
}
