/*
 * Exposes one shared, statically assigned service administrator through an instance property,
 * usable by reference across application domains.
 */
using System;
using ServiceClientCommon;

namespace IBardService
{
    public class IBardServiceAdministratorProvider : MarshalByRefObject, IServiceAdministratorProvider
    {
        public static IServiceAdministrator DefaultServiceAdministrator { get; internal set; }
        public IServiceAdministrator ServiceAdministrator
        {
            // Null until code within this assembly assigns it.
            get { return DefaultServiceAdministrator; }
        }
    }
}
