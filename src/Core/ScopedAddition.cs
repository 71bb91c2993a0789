namespace EventRewards.Core
{
    /// <summary>
    /// Временная прибавка на время вложенного вызова: применяется на внешнем входе
    /// и снимается на последнем выходе.
    /// </summary>
    public sealed class ScopedAddition
    {
        private bool _applied;
        private float _saved;

        /// <summary>Passes currently wrapped, zero outside any.</summary>
        public int Depth { get; private set; }

        /// <summary>
        /// Opens a pass, returns the value to resume with: the raw one while another
        /// pass is open already or the bonus isn't positive, raw plus addition for the outermost pass.
        /// </summary>
        public float Enter(float current, float bonus)
        {
            // Depth grows even when nothing is added, so each Enter needs one Exit. Enter(100, 20)
            // gives 120, a nested Enter leaves the value alone, and the last Exit returns 100,
            // dropping changes made inside.
            // !(bonus > 0f) also turns away NaN.
            if (Depth++ > 0 || !(bonus > 0f)) return current;
            _saved = current;
            _applied = true;
            return current + bonus;
        }

        /// <summary>
        /// Closes a pass, returns the value to resume with: the raw one while another
        /// pass is still open, the raw one the addition was taken from once that one
        /// closes. Closing a pass that was never opened is a no-op, so an Exit holding
        /// up a throw leaves no debt behind.
        /// </summary>
        public float Exit(float current)
        {
            if (Depth == 0) return current;
            // The saved value is returned only once the outermost pass closes and only if it was
            // added, so a zero bonus outer pass returns whatever is current.
            if (--Depth > 0 || !_applied) return current;
            _applied = false;
            // Returns the saved raw value rather than current minus bonus, so float rounding can't
            // drift. Changes made to the value during the pass are lost.
            return _saved;
        }
    }
}
