/*
 * One page of the tools' wizard window (Wizard in Kaldir/src/kaldir.cs and Guncelle/src/Wizard.cs). The page holds
 * no controls of its own: the wizard places them on the form and lists them in Ctrls, and Go shows
 * the listed ones and then runs OnEnter. Sidebar picks the navy side panel; otherwise Title and
 * Subtitle are painted in the header.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Belrevex.Tools
{
    public sealed class WizardPage
    {
        public bool Sidebar;
        public string Title = "";
        public string Subtitle = "";
        public readonly List<Control> Ctrls = new List<Control>();
        public Action OnEnter;
    }
}
