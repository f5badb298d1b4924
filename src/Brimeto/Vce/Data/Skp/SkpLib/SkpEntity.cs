/*
 * Provides the shared base for wrappers whose native objects are entities, plus a fallback wrapper
 * for entity types without a dedicated class. Each subclass supplies EntityHandle by converting
 * its own handle, and the base uses it for the ID, persistent ID and type queries. FromHandle
 * reads an arbitrary entity's native type and builds the matching wrapper, which Scene uses for
 * its hidden entities.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // base class for all objects which are entities in the Valnotec API.
    internal abstract class SKPEntity : SKPObject
    {
        /// <summary>
        /// Subclasses convert their typed handle to the generic entity handle here; UnknownEntity
        /// returns its handle unchanged.
        /// </summary>
        public abstract IntPtr EntityHandle { get; }

        protected SKPEntity()
        {
        }

        // entity id, -1 if not available
        public int ID
        {
            get
            {
                int id = -1;
                // The result code is ignored; -1 is set before the call so that it remains the
                // answer when no ID is written.
                EntityAPI.GetID(EntityHandle, out id);
                return id;
            }
        }

        // persistent id, -1 if not available
        public long PersistentID
        {
            get
            {
                long id = -1;
                EntityAPI.GetPersistentID(EntityHandle, out id);
                return id;
            }
        }

        // persistent id, or entity id if there is no persistent id
        public long PersistentOrID
        {
            get
            {
                long id = PersistentID;
                // A persistent ID of zero or below falls back to the session ID. For example,
                // PersistentID -1 with ID 57 yields 57, while PersistentID 1024 is returned as is.
                if (id <= 0)
                {
                    id = ID;
                }

                return id;
            }
        }

        // attribute dictionaries attached to the entity
        public AttributeDictionary[] AttributeDictionaries
        {
            get
            {
                uint num = 0;
                if (EntityAPI.NumAttributeDictionaries(m_Handle, out num) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] dictArray = new IntPtr[num];
                    for (uint i = 0; i < num; i++)
                    {
                        dictArray[i] = IntPtr.Zero;
                    }

                    // This follows the same count-then-fetch sequence as the other list getters:
                    // the array is sized from the first count, the second call reports how many it
                    // wrote, and a failure at either step gives an empty array.
                    if (EntityAPI.GetAttributeDictionaries(m_Handle, num, dictArray, out num) == SkpResult.ERROR_NONE)
                    {
                        AttributeDictionary[] dicts = new AttributeDictionary[num];
                        for (uint i = 0; i < num; i++)
                        {
                            dicts[i] = new AttributeDictionary(dictArray[i]);
                        }

                        return dicts;
                    }
                }

                return new AttributeDictionary[] { };
            }
        }

        // attribute dictionary with the given name, null if not found
        public AttributeDictionary GetAttributeDictionary(string name)
        {
            IntPtr dictRef = IntPtr.Zero;
            // Any non-success result returns null instead of a wrapper.
            if (EntityAPI.GetAttributeDictionary(m_Handle, UTF8Marshaler.ToBytes(name), out dictRef) == SkpResult.ERROR_NONE)
            {
                return new AttributeDictionary(dictRef);
            }

            return null;
        }

        // type of the underlying entity
        public RefType SUType
        {
            get
            {
                return EntityAPI.GetSUType(EntityHandle);
            }
        }

        // creates the matching wrapper for an entity handle
        public static SKPEntity FromHandle(IntPtr handle)
        {
            // Twelve types map to dedicated wrappers and every other type falls to UnknownEntity,
            // so this never returns null. The handle is wrapped as given, without conversion.
            switch (EntityAPI.GetSUType(handle))
            {
                case RefType.AttributeDictionary:
                    return new AttributeDictionary(handle);
                case RefType.ComponentDefinition:
                    return new ComponentDefinition(handle);
                case RefType.ComponentInstance:
                    return new ComponentInstance(handle);
                case RefType.Curve:
                    return new Curve(handle);
                case RefType.Edge:
                    return new Edge(handle);
                case RefType.Face:
                    return new Face(handle);
                case RefType.Group:
                    return new Group(handle);
                case RefType.Layer:
                    return new Layer(handle);
                case RefType.Material:
                    return new Material(handle);
                case RefType.Scene:
                    return new Scene(handle);
                case RefType.Texture:
                    return new Texture(handle);
                case RefType.GuidePoint:
                    return new GuidePoint(handle);
                default:
                    return new UnknownEntity(handle);
            }
        }
    }

    // entity of a type that has no dedicated wrapper
    internal class UnknownEntity : SKPEntity
    {
        public UnknownEntity(IntPtr handle)
        {
            m_Handle = handle;
        }

        public override IntPtr EntityHandle
        {
            get
            {
                // The stored handle is already an entity handle, so no conversion is applied.
                return Handle;
            }
        }

        #region IDisposable Members

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }

        #endregion
    }
}
