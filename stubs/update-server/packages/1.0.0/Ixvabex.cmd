@rem Stand-in for the game: the launcher starts it from the game install folder.
@echo Ixvabex stand-in game is running in %CD%
@pause
