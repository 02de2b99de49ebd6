using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ELREVIA.ComponentModel.Components.Internal
{
    sealed class LegacyELREVIASerializationBinder : SerializationBinder
    {
        readonly string CORE = "Core";
        private readonly List<Type> _typesForDeserialization = new List<Type>();

        internal LegacyELREVIASerializationBinder() { }
        internal LegacyELREVIASerializationBinder(params Type[] typesForDeserialization)
		{
            _typesForDeserialization.AddRange(typesForDeserialization);
		}

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Only assembly names starting with "Core" are remapped; all others resolve as given.
            // A null assemblyName throws here.
            if (assemblyName.StartsWith(CORE))
            {
                // legacy assembly name for all SM types from version < 3.1
                Type type = null;
                foreach (var tfd in _typesForDeserialization)
				{
					// Compares the simple name after the last dot, so "A.B.Widget" matches a
					// registered type named "Widget". A name with no dot is compared whole.
					if(tfd.Name == typeName.Substring(typeName.LastIndexOf(".")+1, typeName.Length - (typeName.LastIndexOf(".")+1)))
					{
						//found the path in the cap file that should have been saved  
						type = tfd;
						typeName = tfd.FullName;
						break;
					}
				}
                if(type != null)
				{
					//rename the current assembly to the path in the cap
					assemblyName = type.Assembly.FullName;
				}
            }
            // Type.GetType returns null when the type cannot be resolved.
            return System.Type.GetType(typeName + ", " + assemblyName);
        }
    } 

}
