/*
 * Turns each name problem into the lowercase-initial string used in protocol output, and maps any
 * value not matched by the switch to "excluded".
 */
namespace VelneVel.Protocol.V3;

public static class V3NameProblems
{
    public static string Raw(this V3NameProblem p) => p switch
    {
        V3NameProblem.Empty => "empty",
        V3NameProblem.DotName => "dotName",
        V3NameProblem.ForbiddenCharacter => "forbiddenCharacter",
        V3NameProblem.TooLong => "tooLong",
        V3NameProblem.Hidden => "hidden",
        _ => "excluded",
    };
}
