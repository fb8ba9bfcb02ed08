/*
 * Holds a chosen script pin: its position index and its text.
 */
namespace DouyinInteraction.Core.Models;

public sealed record ScriptPinSelection(int Index, string Text);
