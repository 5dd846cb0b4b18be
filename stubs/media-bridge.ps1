# Stand-in for Island's media bridge, which is not part of this project: it names its owner and
# waits while that process lives.
param([int]$OwnerPid)
Write-Output "media-bridge stand-in: owner $OwnerPid"
while (Get-Process -Id $OwnerPid -ErrorAction SilentlyContinue) { Start-Sleep -Seconds 1 }
