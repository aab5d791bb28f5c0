using System;
using System.Windows.Forms;
internal class ChatPopup : Form {
  public ChatPopup(Action onOpen) { }
  public void Add(string text) { }
}
