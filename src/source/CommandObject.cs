namespace BRISANIA.Mediator
{
    /// <summary>The base of the command objects in the BRISANIA Mediator.</summary>
    /// <remarks>Inherit from this to create messages.</remarks>
    public abstract class CommandObject
    {
        #region Constructors

        /// <summary>Prepares a new instance of the <see cref="CommandObject"/> class.</summary>
        protected CommandObject() { }

        #endregion
    }
}
