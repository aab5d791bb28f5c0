using System.Collections.Generic;
class InputInjector {
  public void Handle(Dictionary<string, object> m) { }
  public void Stop() { }
  public void SetScreen(int i) { }
}
