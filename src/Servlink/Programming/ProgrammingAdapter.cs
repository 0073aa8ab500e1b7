namespace Obtanix.Servlink.Programming
{
    /// <summary>
    /// An empty implementation of the IProgrammingListener. Makes it easier to implemet a subset of the methods defined in IProgrammingListener. 
    /// </summary>
    public class ProgrammingAdapter : IProgrammingListener
    {
        /// <summary>
        /// Empty implementation.
        /// </summary>
        public virtual void OnBeginProgramming() { }

        /// <summary>
        /// Empty implementation.
        /// </summary>
        /// <param name="result"></param>
        public virtual void OnBeginProgrammingFailed(int result) { }

        /// <summary>
        /// Empty implementation.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="result"></param>
        public virtual void OnDataWriteFailed(uint address, int result) { }

        /// <summary>
        /// Empty implementation.
        /// </summary>
        /// <param name="address"></param>
        public virtual void OnDataWritten(uint address) { }

        /// <summary>
        /// Empty implementation.
        /// </summary>
        public virtual void OnDeviceProgrammed() { }

        /// <summary>
        /// Empty implementation.
        /// </summary>
        public virtual void OnDeviceProgrammingFailed() { }
    }
}
