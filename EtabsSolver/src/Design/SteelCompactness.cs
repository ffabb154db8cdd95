/*
 * Lists steel section compactness classes, from highly ductile to slender.
 */
namespace EtabsSolver.Design
{
    public enum SteelCompactness { HighlyDuctile, ModeratelyDuctile, Compact, Noncompact, Slender }
}
