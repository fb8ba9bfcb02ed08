/*
 * Tags a logged comment as public, a sent script or a sent minor interaction.
 */
namespace DouyinInteraction.Core.Models;

public enum CommentLogKind
{
    Public,
    ScriptSent,
    MinorSent
}
