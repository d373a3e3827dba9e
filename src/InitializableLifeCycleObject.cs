/*
 * One-way lifecycle base: Initialize may run once, and only before Terminate; Terminate may run
 * once, and only after Initialize. Neither state can be undone through these methods, so a
 * terminated object cannot be reused.
 */
using System;

namespace WindowsServiceClient
{
    public class InitializableLifeCycleObject
    {
        bool terminated;
        bool initialized;

        protected void Initialize()
        {
            if (this.Initialized)
            {
                // A second Initialize call throws; the Terminated check below also blocks
                // initialization after Terminate.
                throw new InvalidOperationException("Não é possível inicializar o objeto já foi inicializado anteriormente.");
            }
            else if (this.Terminated)
            {
                throw new InvalidOperationException("Não é possível inicializar o objeto pois o objeto já foi terminado anteriormente.");
            }
            this.Initialized = true;
        }

        protected virtual void Terminate()
        {
            // Throws unless the object is initialized and not yet terminated.
            ValidateInitializedOperation();
            this.Terminated = true;
        }
        void ValidateInitializedOperation()
        {
            if (!CanCallInitializedOperation)
            {
                throw new InvalidOperationException("Não é possível executar esta operação, objeto não inicializado ou já terminado.");
            }

        }
        bool CanCallInitializedOperation
        {
            get { return Initialized && !Terminated; }
        }
        public bool Terminated
        {
            get { return terminated; }
            // The internal setters let code in this assembly change the flags without the checks
            // above.
            internal set { terminated = value; }
        }
        public bool Initialized
        {
            get { return initialized; }
            internal set { initialized = value; }
        }
    }

}
