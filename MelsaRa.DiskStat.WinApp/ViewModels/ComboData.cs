/*
 * A simple pairing of an id with text, which defaults to empty.
 */
using System;

namespace MelsaRa.DiskStat.WinApp.ViewModels
{
    public class ComboData
    {
        public Int32 Id { get; set; }
        public String Value { get; set; } = String.Empty;
    }
}
