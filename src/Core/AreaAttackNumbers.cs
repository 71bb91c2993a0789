namespace EventRewards.Core
{
    /// <summary>
    /// The numbers of an area attack: radius, stamina cost and the damage,
    /// force and stagger multipliers.
    /// </summary>
    public sealed class AreaAttackNumbers
    {
        public float Radius;
        public float Stamina;
        public float DamageMultiplier = 1f;
        public float ForceMultiplier = 1f;
        public float StaggerMultiplier = 1f;

        public AreaAttackNumbers Copy()
        {
            // A shallow copy; every field is a float, so the copy shares nothing with the
            // original.
            return (AreaAttackNumbers)MemberwiseClone();
        }
    }
}
