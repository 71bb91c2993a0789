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

        public int Depth { get; private set; }

        public float Enter(float current, float bonus)
        {
            // Depth grows even when nothing is added, so each Enter needs one Exit. Enter(100, 20)
            // gives 120, a nested Enter leaves the value alone, and the last Exit returns 100,
            // dropping changes made inside.
            if (Depth++ > 0 || !(bonus > 0f)) return current;
            _saved = current;
            _applied = true;
            return current + bonus;
        }

        public float Exit(float current)
        {
            if (Depth == 0) return current;
            if (--Depth > 0 || !_applied) return current;
            _applied = false;
            return _saved;
        }
    }
}
