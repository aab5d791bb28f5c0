using System;
using System.Windows.Forms;
class ScreenCapture {
  public ScreenCapture(Control ui, Func<long, object> createBuffer, Action<object> postBuffer, Action<string> post) { }
  public void Start(int fps, int quality) { }
  public void Stop() { }
  public void Ack() { }
  public void SetScreen(int i) { }
}
