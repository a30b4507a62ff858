/* Stand-in for shell32.dll under Mono: the one export Brand.SetWindowsIdentity calls. It takes the
   app user model id and returns S_OK; Linux window managers have no such grouping. */
int SetCurrentProcessExplicitAppUserModelID(const void *id)
{
    (void)id;
    return 0;
}
