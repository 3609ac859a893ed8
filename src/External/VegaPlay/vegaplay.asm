; VegaPlay, the 6502 player of every cartridge Transform makes (mapper 0, 32 KB PRG, 8 KB CHR).
; RomProject.Export replaces each __TRANSFORM_...__ token below with the NSF's load, init and play
; addresses, its song count and the paths of the music, palette and name-table files, then
; assembles this file and appends the 8 KB of tile data, which becomes the CHR.
; Written in what ASM6 and dasm both read: labels at column 0, no local labels.

PPUCTRL = $2000
PPUMASK = $2001
PPUSTATUS = $2002
PPUSCROLL = $2005
PPUADDR = $2006
PPUDATA = $2007
APUSTATUS = $4015
JOY1 = $4016
APUFRAME = $4017

; The player's own bytes sit at the bottom of the stack page, which tunes leave alone.
song = $0100
buttons = $0101
held = $0102
request = $0103

; iNES header
	org $7FF0
	.byte "NES", $1A, 2, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0

	org __TRANSFORM_LOAD_ADDRESS__
	incbin "__TRANSFORM_MUSIC_DATA_PATH__"

palette
	incbin "__TRANSFORM_PALETTE_PATH__"
nametable
	incbin "__TRANSFORM_NAME_TABLE_PATH__"

reset
	sei
	cld
	ldx #$FF
	txs
	inx
	stx PPUCTRL
	stx PPUMASK
	stx $4010
	bit PPUSTATUS
vblank1
	bit PPUSTATUS
	bpl vblank1
vblank2
	bit PPUSTATUS
	bpl vblank2

	lda #$3F
	sta PPUADDR
	stx PPUADDR
loadpalette
	lda palette,x
	sta PPUDATA
	inx
	cpx #32
	bne loadpalette

	lda #$20
	sta PPUADDR
	lda #0
	sta PPUADDR
	tay
	lda #<nametable
	sta $00
	lda #>nametable
	sta $01
	ldx #4
loadnametable
	lda ($00),y
	sta PPUDATA
	iny
	bne loadnametable
	inc $01
	dex
	bne loadnametable

	lda #0
	sta PPUSCROLL
	sta PPUSCROLL

; Jumped to with the song (0-based) in A and NMI off: the NSF init sequence.
startsong
	tay
	lda #0
	tax
clearram
	sta $0000,x
	sta $0100,x
	sta $0200,x
	sta $0300,x
	sta $0400,x
	sta $0500,x
	sta $0600,x
	sta $0700,x
	inx
	bne clearram
	dex
	txs
	sty song
	stx held
	ldx #$13
clearapu
	sta $4000,x
	dex
	bpl clearapu
	lda #$0F
	sta APUSTATUS
	lda #$40
	sta APUFRAME
	tya
	ldx #0
	jsr __TRANSFORM_INIT_ADDRESS__
	lda #$80
	sta PPUCTRL
	lda #$0A
	sta PPUMASK

; The NMI asks for another song by setting request to that song plus one.
idle
	lda request
	beq idle
	ldx #0
	stx PPUCTRL
	sec
	sbc #1
	jmp startsong

nmi
	pha
	txa
	pha
	tya
	pha
	jsr __TRANSFORM_PLAY_ADDRESS__

	; Controller 1, read A, B, Select, Start, Up, Down, Left, Right: Right ends in bit 0.
	ldx #1
	stx JOY1
	dex
	stx JOY1
	ldx #8
readjoy
	lda JOY1
	lsr
	rol buttons
	dex
	bne readjoy
	lda held
	eor #$FF
	and buttons
	ldx buttons
	stx held
	lsr
	bcs nextsong
	lsr
	bcs previoussong
	bcc nmidone

nextsong
	ldx song
	inx
	cpx __TRANSFORM_TOTAL_SONGS__
	bcc setsong
	ldx #0
	beq setsong
previoussong
	ldx song
	bne notfirst
	ldx __TRANSFORM_TOTAL_SONGS__
notfirst
	dex
setsong
	inx
	stx request

nmidone
	pla
	tay
	pla
	tax
	pla
irq
	rti

	org $FFFA
	.word nmi, reset, irq
