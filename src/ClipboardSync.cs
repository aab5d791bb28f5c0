using System;
using System.Collections.Generic;
using System.Windows.Forms;
class ClipboardSync {
  public bool Active;
  public ClipboardSync(Control ui, Action<string> post, FileTransfer files) { }
  public void OnClipboardChanged() { }
  public void Handle(Dictionary<string, object> m, string type) { }
}
