/*
 * Base class for RPC handlers that hold one fiscal core. It gives subclasses access to the core
 * and its modules, initializes the core on demand, and turns FiscalCoreException into
 * RPCException. Subclasses declare their path and access requirements through the abstract and
 * virtual properties, and put their cleanup in DisposeInternal, which Dispose calls.
 */
using System;
using Commons.Users;
using FiscalCore.Core;
using FiscalCore.Utils;
using Commons.Utils;

namespace FiscalCore.RPC
{
    public abstract class BaseFunctionsHandler : IDisposable
    {
        private readonly FiscalCore.Core.FiscalCore fiscalCore;

        protected BaseFunctionsHandler(FiscalCore.Core.FiscalCore fiscalCore)
        {
            this.fiscalCore = fiscalCore;
        }

        /// <summary>
        /// checkInit = true initializes the core first if needed; false returns it as it is.
        /// </summary>
        public FiscalCore.Core.FiscalCore GetFiscalCore(bool checkInit = true)
        {
            try
            {
                if (checkInit)
                    fiscalCore.InitializeIfNeeded();
            }
            catch (FiscalCoreException t)
            {
                throw new RPCException(t);
            }

            return fiscalCore;
        }

        public BaseFiscalModuleWrapper GetFiscalModule(bool initialize = true)
        {
            try
            {
                // This catch also covers a FiscalCoreException raised while reading
                // CurrentFiscalModule itself, not only one from initialization.
                return GetFiscalCore(initialize).CurrentFiscalModule;
            }
            catch (FiscalCoreException t)
            {
                throw new RPCException(t);
            }
        }

        public BaseFiscalModuleWrapper[] GetFiscalModules(bool initialize = true)
        {
            try
            {
                var lFiscalCore = GetFiscalCore(initialize);
                return lFiscalCore.FiscalModules;
            }
            catch (FiscalCoreException t)
            {
                throw new RPCException(t);
            }
        }

        public abstract string Path { get; }

        public abstract bool RequiresLicense { get; }

        /// <summary>
        /// Unless overridden, this reads false, because the auto-property has no initializer.
        /// </summary>
        public virtual bool RequiresClosedShift { get; }

        public abstract bool RequiresStatusCheck { get; }

        /// <summary>
        /// A subclass that does not override this requires the UserSuper role.
        /// </summary>
        public virtual RoleTypeEnum RequiredRole { get; } = RoleTypeEnum.UserSuper;


        /// <summary>
        /// Empty hook that Dispose calls. Subclasses override it to release their own resources,
        /// because Dispose itself is not virtual.
        /// </summary>
        public virtual void DisposeInternal()
        {

        }

        public void Dispose()
        {
            DisposeInternal();
        }
    }
}
