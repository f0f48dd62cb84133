# A stand-in for the installer's relay tunnel script, which is not in this repository.
# The relay is a cloud service and is not rebuilt here: this only stays running, as the
# tunnel does, until MelveRo.exe stops it.
while ($true) { Start-Sleep -Seconds 3600 }
