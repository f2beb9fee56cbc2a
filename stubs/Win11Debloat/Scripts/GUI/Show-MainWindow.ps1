# Stand-in for Win11Debloat's interactive window, written by the project. GarteMex only checks that
# this file exists and always runs Win11Debloat.ps1 with -Config, so the window is left out.
throw 'The interactive window is not part of this package. Run Win11Debloat.ps1 with -Config.'
