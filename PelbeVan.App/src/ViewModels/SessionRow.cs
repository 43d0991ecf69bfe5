/*
 * Immutable record of one session's time, game and text, printable as one dot-separated line.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using PelbeVan.App.Infrastructure;
using WF = System.Windows.Forms;

namespace PelbeVan.App.ViewModels;

public sealed record SessionRow(string When, string Game, string Text)
{
    /// <summary>
    /// Null fields concatenate as empty text, so both separators still appear.
    /// </summary>
    public override string ToString() => When + " · " + Game + " · " + Text;
}
