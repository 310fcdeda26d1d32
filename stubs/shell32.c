/* Stand-in for shell32.dll off Windows: the one export Elvaria.exe's Main calls first. There is no
   taskbar to group windows by an application id here, so the call only reports success (S_OK). */
int SetCurrentProcessExplicitAppUserModelID(const unsigned short *id) {
  (void)id;
  return 0;
}
