namespace MelsaRa.UpdateManager.WinApp.UI.Models;

/// <summary>
/// The user facing information for one message.<para/>
/// A message is a single <see cref="Text"/> with up to two action labels.
/// </summary>
/// <param name="Kind">The kind of message.</param>
/// <param name="Glyph">The glyph shown with the message.</param>
/// <param name="Text">The message text.</param>
/// <param name="Action1Text">The first action's label.</param>
/// <param name="Action2Text">The second action's label.</param>
internal sealed record Notice(

     NoticeKind      Kind, 
     NoticeGlyph     Glyph, 
     string          Text, 
     string          Action1Text = null, 
     string          Action2Text = null)
{}
