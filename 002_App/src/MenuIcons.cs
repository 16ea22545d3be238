/*
 * Strokes small outline icons, chosen by an integer kind, into a box of about 20 by 20 pixels
 * whose top-left corner is at (x,y). Every shape is drawn with one 1.7-pixel pen in the caller's
 * color. The Graphics state is saved before the translation and restored after drawing, so the
 * caller's transform is unchanged when the method returns. Kinds 0 to 18 each have a case, and any
 * other kind draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal static class MenuIcons {
    public static void Draw(Graphics g, int kind, Color color, int x, int y) {
        // Translating the origin lets every case use fixed local coordinates from 0 to about 20.
        GraphicsState s=g.Save();g.TranslateTransform(x,y);
        using(Pen p=new Pen(color,1.7f)){
            // Round caps and joins soften the ends and corners of the thin strokes at this small
            // size.
            p.StartCap=p.EndCap=LineCap.Round;p.LineJoin=LineJoin.Round;
            // The order of the cases does not matter, since each kind matches only its own case.
            switch(kind){
                case 0:g.DrawEllipse(p,1,12,5,5);g.DrawEllipse(p,13,12,5,5);g.DrawLines(p,new Point[]{new Point(2,11),new Point(5,6),new Point(11,6),new Point(13,12)});
                    g.DrawLine(p,6,12,13,12);g.DrawLine(p,10,5,16,1);g.DrawLine(p,16,1,18,1);g.DrawLine(p,18,1,18,5);break;
                case 1:g.DrawLines(p,new Point[]{new Point(1,1),new Point(1,18),new Point(19,18)});
                    g.DrawRectangle(p,5,10,3,5);g.DrawRectangle(p,11,5,3,10);g.DrawLine(p,17,2,17,15);break;
                // Draws three rows at y = 6, 10 and 14, each a short stroke at x 6–7 followed by a
                // longer stroke at x 10–15.
                case 2:g.DrawRectangle(p,2,2,16,16);for(int r=0;r<3;r++){g.DrawLine(p,6,6+r*4,7,6+r*4);g.DrawLine(p,10,6+r*4,15,6+r*4);}break;
                case 3:g.DrawRectangle(p,2,4,16,14);g.DrawLine(p,2,8,18,8);g.DrawLine(p,6,1,6,5);g.DrawLine(p,14,1,14,5);g.DrawLines(p,new Point[]{new Point(6,12),new Point(9,15),new Point(14,10)});break;
                case 4:g.DrawRectangle(p,1,4,18,13);g.DrawRectangle(p,11,8,8,5);g.DrawEllipse(p,13,10,1,1);g.DrawLine(p,3,4,15,1);break;
                case 6:g.DrawRectangle(p,3,1,14,18);g.DrawLine(p,6,6,14,6);g.DrawLine(p,6,10,14,10);g.DrawLine(p,6,14,12,14);break;
                case 5:g.DrawEllipse(p,2,1,6,6);g.DrawArc(p,0,9,11,11,180,180);g.DrawRectangle(p,12,6,7,12);g.DrawLine(p,14,10,17,10);g.DrawLine(p,14,14,17,14);break;
                case 7:g.DrawArc(p,4,3,12,12,190,160);g.DrawLine(p,4,9,2,15);g.DrawLine(p,16,9,18,15);g.DrawLine(p,2,15,18,15);g.DrawArc(p,8,15,4,4,0,180);g.DrawEllipse(p,8,1,4,3);break;
                case 8:g.DrawEllipse(p,2,2,6,6);g.DrawArc(p,0,10,10,9,180,180);g.DrawEllipse(p,12,3,5,5);g.DrawArc(p,10,11,9,8,180,180);g.DrawLine(p,10,2,10,18);break;
                case 9:g.DrawRectangle(p,1,2,18,12);g.DrawLines(p,new Point[]{new Point(5,14),new Point(5,18),new Point(10,14)});g.DrawEllipse(p,5,7,1,1);g.DrawEllipse(p,9,7,1,1);g.DrawEllipse(p,13,7,1,1);break;
                // Draws eight ticks at 45° steps around the center (10,10), running from radius 6
                // to radius 9. For a=1 the angle is π/4, and the int casts truncate 4.24 to 4 and
                // 6.36 to 6, so the tick runs from (14,14) to (16,16).
                case 10:g.DrawEllipse(p,6,6,8,8);g.DrawEllipse(p,9,9,2,2);for(int a=0;a<8;a++){double r=a*Math.PI/4;int x1=10+(int)(Math.Cos(r)*6),y1=10+(int)(Math.Sin(r)*6),x2=10+(int)(Math.Cos(r)*9),y2=10+(int)(Math.Sin(r)*9);g.DrawLine(p,x1,y1,x2,y2);}break;
                case 11:g.DrawLines(p,new Point[]{new Point(2,10),new Point(18,2),new Point(13,18),new Point(9,12),new Point(2,10)});g.DrawLine(p,9,12,18,2);break;
                case 12:g.DrawRectangle(p,2,3,16,14);g.DrawEllipse(p,5,6,3,3);g.DrawLines(p,new Point[]{new Point(3,15),new Point(8,11),new Point(11,14),new Point(14,10),new Point(18,15)});break;
                case 13:g.DrawRectangle(p,3,3,14,14);g.DrawLines(p,new Point[]{new Point(6,14),new Point(7,10),new Point(14,3),new Point(17,6),new Point(10,13),new Point(6,14)});break;
                case 14:g.DrawEllipse(p,4,1,12,18);g.DrawLine(p,8,6,13,6);g.DrawArc(p,7,6,6,4,270,180);g.DrawArc(p,7,10,6,4,90,180);g.DrawLine(p,8,14,13,14);break;
                case 15:g.DrawEllipse(p,2,2,16,16);g.DrawLines(p,new Point[]{new Point(6,14),new Point(7,10),new Point(5,7),new Point(8,5),new Point(11,7),new Point(13,6),new Point(15,9),new Point(13,13),new Point(10,15),new Point(6,14)});break;
                case 16:g.DrawRectangle(p,3,5,14,12);g.DrawLine(p,3,7,10,12);g.DrawLine(p,17,7,10,12);g.DrawLine(p,3,16,8,11);g.DrawLine(p,17,16,12,11);break;
                case 17:g.DrawLine(p,3,3,17,17);g.DrawLine(p,3,17,17,3);break;
                case 18:g.DrawArc(p,3,3,14,14,35,290);g.DrawLines(p,new Point[]{new Point(14,2),new Point(18,3),new Point(17,7)});break;
            }
        }
        // Restoring undoes the translation, so later drawing on the same Graphics is not offset.
        g.Restore(s);
    }
}
