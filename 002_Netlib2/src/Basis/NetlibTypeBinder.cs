/*
 * Keeps a map from full type name to type, filled by Allow, which walks a type's element types,
 * generic arguments and instance fields recursively; BindToType looks incoming names up there and
 * throws SerializationException for any other. Both lock the map, so handlers can be added while
 * messages are read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Netlib2.Basis
{
    /// <summary>
    /// Lets BinaryFormatter make only the types that handlers were added for and the types of their
    /// fields; any other type in an incoming message is refused before it is made.
    /// </summary>
    public class NetlibTypeBinder : SerializationBinder
    {
        private readonly Dictionary<String, Type> _allowed = new Dictionary<String, Type>();

        public void Allow(Type type)
        {
            lock (_allowed)
            {
                AllowWithFields(type);
            }
        }

        private void AllowWithFields(Type type)
        {
            // Arrays, pointers and by-ref types are not stored themselves; for LogChunk[] only
            // LogChunk is added.
            if (type.HasElementType)
            {
                AllowWithFields(type.GetElementType());
                return;
            }

            // A false TryAdd means the type was already walked, which ends recursion on
            // self-referencing or cyclic field types.
            if (type.IsPrimitive || type == typeof(String) || !_allowed.TryAdd(type.FullName, type))
            {
                return;
            }

            foreach (Type argument in type.GetGenericArguments())
            {
                AllowWithFields(argument);
            }

            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                AllowWithFields(field.FieldType);
            }
        }

        public override Type BindToType(String assemblyName, String typeName)
        {
            lock (_allowed)
            {
                // Only the type name is matched; assemblyName is not checked.
                if (_allowed.TryGetValue(typeName, out Type type))
                {
                    return type;
                }
            }

            throw new SerializationException(String.Format("Type '{0}' is not expected", typeName));
        }
    }
}
