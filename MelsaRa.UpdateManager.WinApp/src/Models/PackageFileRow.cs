using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.UpdateManager.Library.Packages;

namespace MelsaRa.UpdateManager.WinApp.UI.Models;

/// <summary>
/// One row of the file pages, over a package file.<para/>
/// Such a file is a CAB or an MSU.
/// This row tracks the queued file, before installing, while <see cref="PackageCheckState.Checking"/>, and carries the setup <see cref="PackageFileInfo"/> once <see cref="PackageCheckState.Checked"/>.
/// <para/>
/// Only a checked file whose applicability is <see cref="Applicability.Applicable"/> or <see cref="Applicability.Unknown"/> is <see cref="IsSelectable"/>.
/// </summary>
/// <param name="filePath">The file path.</param>
/// <param name="sizeBytes">The file size in bytes.</param>
internal sealed class PackageFileRow(string filePath, long sizeBytes) : OperationRowBase
{
   /// <summary>
   /// A blank path is rejected because the path is the row's key.
   /// </summary>
   public override string ItemKey { get; } = string.IsNullOrWhiteSpace(filePath)
                                              ? throw new ArgumentException("The file path must not be empty.", nameof(filePath))
                                              : filePath;
   public override string Title => FileName;

   // <Section> The file, folder, and KB columns. </Section>
   public string FileName            { get; } = System.IO.Path.GetFileName(filePath);
   /// <summary>
   /// A root path has no directory name, and the folder then reads empty.
   /// </summary>
   public string FolderText          { get; } = System.IO.Path.GetDirectoryName(filePath) ?? string.Empty;
   /// <summary>
   /// The extension is lower-cased first, so ".CAB" and ".cab" both map to Cab.
   /// </summary>
   public PackageFileType FileType   { get; } = System.IO.Path.GetExtension(filePath).ToLowerInvariant() switch
   {
       ".cab" => PackageFileType.Cab,
       ".msu" => PackageFileType.Msu,
       _      => PackageFileType.Unknown
   };
   /// <summary>
   /// For Other the extension itself is shown, so "a.zip" reads "ZIP", and a file with no extension
   /// shows an empty kind.
   /// </summary>
   public string KindText => FileType != PackageFileType.Unknown ? FileType.ToString().ToUpperInvariant() : System.IO.Path.GetExtension(FileName).TrimStart('.').ToUpperInvariant();

   /// <summary>The KB number found in the file name.</summary>
   private string FileNameKb { get; } = KbArticle.FindAll(System.IO.Path.GetFileName(filePath)).FirstOrDefault();

   /// <summary>The setup's KB number when the package reveals one, ahead of the file name's.</summary>
   public override string KbNumber => string.IsNullOrWhiteSpace(_info?.KbArticleId) ? FileNameKb : _info.KbArticleId;

   /// <summary>The folder, kind, and KB number on one line, left out when they are empty.</summary>
   public string Subtitle => Support.ItemTexts.Join(FolderText, KindText, KbNumber);

   /// <summary>
   /// A negative size is shown as zero.
   /// </summary>
   public long SizeBytes { get; } = Math.Max(sizeBytes, 0);
   /// <summary>
   /// Two decimals; a null from the converter shows as empty.
   /// </summary>
   public string SizeDisplay => Converter.ConvertBytes(SizeBytes, 2, false) ?? string.Empty;

   // </Section>

   // <Section> Queue state, and order. </Section>

   private PackageFileInfo _info;        public PackageFileInfo Info       => _info;
   /// <summary>
   /// Both fields change only through MarkChecking, ApplyCheck and ResetCheck, which raise every
   /// property that derives from them.
   /// </summary>
   private PackageCheckState _checkState;public PackageCheckState CheckState => _checkState;

   /// <summary>The applicability column, the applicability's text, or what is left while the file is not checked or checking.</summary>
   public string ApplicabilityText => _checkState switch
   {
       PackageCheckState.Checking => Properties.Resources.Applicability_Checking,
       PackageCheckState.Checked => _info is not null ? Support.EnumTexts.Text(_info.Applicability) : Properties.Resources.Applicability_NotChecked,
       _ => Properties.Resources.Applicability_NotChecked
   };

   /// <summary>The applicability cell tones the checker verdict, and says nothing for a file it has not judged.
   ///
   ///          It is a coarse verdict column, where the per item <see cref="StateTone"/> says how an operation went.</summary>
   public StateTone ApplicabilityTone => _checkState switch
   {
       PackageCheckState.Checking => StateTone.Running,
       PackageCheckState.Checked => _info is not null
                                    ? _info.Applicability switch
                                    {
                                        Applicability.Applicable    => StateTone.Success,
                                        Applicability.NotApplicable => StateTone.Error,
                                        _                           => StateTone.Neutral
                                    }
                                    : StateTone.Neutral,
       _ => StateTone.Neutral
   };

   /// <summary>The setup's own words behind the verdict.
   ///
   ///          Null when there is nothing to add, and for an applicable file, whose verdict reads on its own.</summary>
   public string MessageText => _info is { Applicability: Applicability.Unknown or Applicability.AlreadyInstalled or Applicability.NotApplicable }
                                && !string.IsNullOrWhiteSpace(_info.Message)
                                    ? _info.Message
                                    : null;

   /// <summary>True when <see cref="MessageText"/> line is present, and the detail label has something to show.</summary>
   public bool HasMessage => MessageText is not null;

   private int? _orderNumber;

   /// <summary>The file's place in the order, or null when it has none.</summary>
   public int? OrderNumber
   {
       get => _orderNumber;
       set
       {
           // OrderText derives from the number, so it is raised only when the number really
           // changed.
           if (Set(ref _orderNumber , value, nameof(OrderNumber)))
               Raise(nameof(OrderText));
       }
   }

   /// <summary>
   /// Formats with the current culture, so 1234 may read "#1,234" or "#1.234".
   /// </summary>
   public string OrderText => _orderNumber is { } number ? $"#{number.ToString(System.Globalization.CultureInfo.CurrentCulture)}" : string.Empty;

   /// <summary>The file was moved in the order by hand, away from the planner's place.</summary>
   public bool IsOrderMoved { get; set; }

   /// <summary>
   /// NotInstalled counts as selectable here, although ApplicabilityTone gives it Neutral rather
   /// than Success.
   /// </summary>
   public override bool IsSelectable => _checkState == PackageCheckState.Checked && _info is { Applicability: Applicability.Applicable or Applicability.Unknown };

   /// <summary>Why the file is not selectable: the applicability text.
   ///          Null when it is selectable, and before it is checked.</summary>
   public string NotSelectableReason => _checkState == MelsaRa.UpdateManager.WinApp.UI.Models.PackageCheckState.Checked && !IsSelectable ? ApplicabilityText : null;

   // </Section>

   // <Section> The buttons that act on the queue. </Section>

   private bool _canRemoveFromQueue;
   public bool CanRemoveFromQueue
   {
       get => _canRemoveFromQueue;
       set => Set(ref _canRemoveFromQueue , value, nameof(CanRemoveFromQueue));
   }

   /// <summary>
   /// New rows start in the queue view.
   /// </summary>
   private bool _isQueueView = true;
   public bool IsQueueView
   {
       get => _isQueueView;
       set => Set(ref _isQueueView , value, nameof(IsQueueView));
   }

   // </Section>

   protected override Support.ItemVerb Verb => Support.ItemVerb.Install;
   /// <summary>
   /// Between operations the row shows its applicability, so StateText follows the check.
   /// </summary>
   protected override string RestingText => ApplicabilityText;

   protected override StateTone RestingTone => ApplicabilityTone;

   // <Section> Check. </Section>

   /// <summary>Marks the file as being checked.</summary>
   public void MarkChecking()
   {
       IsActive = true;

       // A second MarkChecking still sets IsActive, but skips the raise when the state is already
       // Checking.
       if (_checkState == PackageCheckState.Checking)
           return;

       _checkState = PackageCheckState.Checking;
       RaiseCheck();
   }

   /// <summary>Applies the setup's finding, and ticks the file when it will take.</summary>
   public void ApplyCheck(PackageFileInfo info)
   {
       // Throws before any state changes, so a null leaves the row as it was.
       ArgumentNullException.ThrowIfNull(info);

       _info        = info;
       IsActive     = false;

       _checkState = PackageCheckState.Checked;
       RaiseCheck();
       // Ticks only after RaiseCheck, so the checkbox is set from the new verdict; a file that
       // will not take is left unticked.
       IsChecked = IsSelectable;
   }

   /// <summary>Drops the check, so the file can be checked again.</summary>
   public void ResetCheck()
   {
       _info        = null;
       IsActive     = false;
       IsChecked    = false;
       // Clearing the order raises OrderText through the OrderNumber setter, which a direct field
       // write would not.
       OrderNumber  = null;

       _checkState = PackageCheckState.NotChecked;
       RaiseCheck();
   }

   private void RaiseCheck()
   {
       Raise(nameof(CheckState));
       Raise(nameof(Info));
       Raise(nameof(KbNumber));
       Raise(nameof(Subtitle));
       Raise(nameof(ApplicabilityText));
       Raise(nameof(ApplicabilityTone));
       Raise(nameof(MessageText));
       Raise(nameof(HasMessage));
       Raise(nameof(IsSelectable));
       Raise(nameof(NotSelectableReason));

       // The resting text and tone come from ApplicabilityText and ApplicabilityTone, so the
       // shared state line must be raised after every check change.
       RaiseState();
   }
   // </Section>
}
