/*
 * Declares an empty public class that has no members.
 */
namespace ColoredMoodBar11
{
    public class AnimalBar
    {
    }
}
