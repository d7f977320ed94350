# Builds the helper and the Windows stand-in into out/.
OUT = $(CURDIR)/out

build:
	dotnet build src -o $(OUT)
	gcc -shared -fPIC -Wall -Wl,-soname,libwin32.so -o $(OUT)/libwin32.so stubs/win32.c -l:libgdiplus.so.0

.PHONY: build
