using System.Threading;

namespace KeysightManager.Services
{
    /// <summary>
    /// Process-wide holder of the lock object that serialises multimeter access across test steps.
    /// </summary>
    public sealed class KeysightLockService
    {
        /// <summary>
        /// Gets an public accessible object of the lock.
        /// </summary>
        public readonly object LockObject = new();

        /// <summary>
        /// Get internal (private) lock object for thread-safety.
        /// </summary>
        private static readonly Lock _internalLock = new();

        /// <summary>
        /// Represents the internal and static instance of the Singleton.
        /// </summary>
        private static KeysightLockService _instance = null;

        /// <summary>
        /// Gets the current instance of the <see cref="KeysightLockService"/>.
        /// </summary>
        public static KeysightLockService Instance
        {
            // Double-checked locking: the outer check skips locking once created, the inner one
            // stops two threads that both saw null from each making an instance.
            get
            {
                if (_instance is null)
                {
                    using (_internalLock.EnterScope())
                    {
                        if (_instance is null)
                        {
                            _instance = new KeysightLockService();
                        }
                    }
                }

                return _instance;
            }
        }
    }
}
